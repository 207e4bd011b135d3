// Selmevex Core GD&T associations, for Acrobat's (Reader 11 and later) 3D JavaScript runtime.
// new AkPmiUnleashColor([new AkPmi(id, name, faces, surfaces, occurrences, annotations), ...]): a click on an annotation's
// node (named after the annotation) paints what the annotation is associated with in highlightDiffuseColor, until the next click.
// faces: {"index": face index, "occIds": [part occurrence or body id, ...]}; surfaces: {"id": supplemental geometry id};
// occurrences: {"id": occurrence or part id, "name": name}; annotations: {"id": annotation id}.
// A node stands for the CAD entity whose id ends its name after a '#'; a face is the mesh of its index below its owner.

function akPmiMeshesOf(id)
{
    var meshes = [];
    for (var i = 0; i < scene.meshes.count; i++)
    {
        var mesh = scene.meshes.getByIndex(i);
        for (var node = mesh; node; node = node.parent)
        {
            if (node.name.substring(node.name.lastIndexOf("#") + 1) == String(id))
            {
                meshes.push(mesh);
                break;
            }
        }
    }
    return meshes;
}

function AkPmi(id, name, faces, surfaces, occurrences, annotations)
{
    this.id = id;
    this.name = name;
    this.faces = faces;
    this.others = surfaces.concat(occurrences, annotations);
}

AkPmi.prototype.meshes = function ()
{
    var meshes = [];
    for (var i = 0; i < this.faces.length; i++)
    {
        for (var j = 0; j < this.faces[i].occIds.length; j++)
        {
            meshes = meshes.concat(akPmiMeshesOf(this.faces[i].occIds[j]).slice(this.faces[i].index, this.faces[i].index + 1));
        }
    }
    for (var k = 0; k < this.others.length; k++)
    {
        meshes = meshes.concat(akPmiMeshesOf(this.others[k].id));
    }
    return meshes;
};

function AkPmiUnleashColor(pmis)
{
    this.pmis = pmis;
    this.highlightDiffuseColor = new Color(1, 0, 0);
    this.painted = [];
    var self = this;
    var handler = new MouseEventHandler();
    handler.onMouseDown = true;
    handler.onEvent = function (event)
    {
        self.select(event.hit ? event.hit.node : null);
    };
    runtime.addEventHandler(handler);
}

AkPmiUnleashColor.prototype.select = function (node)
{
    while (this.painted.length > 0)
    {
        var change = this.painted.pop();
        change.color.set(change.r, change.g, change.b);
    }

    for (var i = 0; node && i < this.pmis.length; i++)
    {
        if (node.name.indexOf(this.pmis[i].name) != 0)
        {
            continue;
        }
        var meshes = this.pmis[i].meshes();
        for (var j = 0; j < meshes.length; j++)
        {
            var color = meshes[j].material.diffuseColor;
            this.painted.push({ color: color, r: color.r, g: color.g, b: color.b });
            color.set(this.highlightDiffuseColor.r, this.highlightDiffuseColor.g, this.highlightDiffuseColor.b);
        }
    }
};
