// Selmevex Core GD&T associations, for Acrobat's 3D JavaScript runtime (before Reader 11).
// new AkPmiUnleashed([new AkPmi(id, name, faces, surfaces, occurrences, annotations), ...]): a click on an annotation's
// node (named after the annotation) lights what the annotation is associated with in highlightDiffuseColor and
// highlightEmissiveColor, until the next click.
// faces: {"mc": [r, g, b], "oc": [r, g, b]}: the PRC gave each associated face a mesh of its own colour mc; it gets back oc.
// surfaces: {"id": supplemental geometry id, "oc": [r, g, b]}; occurrences and annotations: {"id": id, "name": name}.
// A node stands for the CAD entity whose id ends its name after a '#'.

function AkPmi(id, name, faces, surfaces, occurrences, annotations)
{
    this.id = id;
    this.name = name;
    this.faces = faces;
    this.others = surfaces.concat(occurrences, annotations);
}

function akSameColor(color, rgb)
{
    return Math.abs(color.r - rgb[0]) + Math.abs(color.g - rgb[1]) + Math.abs(color.b - rgb[2]) < 0.005;
}

function AkPmiUnleashed(pmis)
{
    this.pmis = pmis;
    this.highlightDiffuseColor = new Color(1, 0, 0);
    this.highlightEmissiveColor = new Color(0.5, 0, 0);
    this.lit = [];
    for (var p = 0; p < pmis.length; p++)
    {
        pmis[p].meshes = [];
    }
    for (var i = 0; i < scene.meshes.count; i++)
    {
        var mesh = scene.meshes.getByIndex(i);
        for (p = 0; p < pmis.length; p++)
        {
            for (var f = 0; f < pmis[p].faces.length; f++)
            {
                var face = pmis[p].faces[f];
                if (akSameColor(mesh.material.diffuseColor, face.mc))
                {
                    pmis[p].meshes.push(mesh);
                    mesh.material.diffuseColor.set(face.oc[0], face.oc[1], face.oc[2]);
                }
            }
            for (var o = 0; o < pmis[p].others.length; o++)
            {
                for (var node = mesh; node; node = node.parent)
                {
                    if (node.name.substring(node.name.lastIndexOf("#") + 1) == String(pmis[p].others[o].id))
                    {
                        pmis[p].meshes.push(mesh);
                        break;
                    }
                }
            }
        }
    }
    var self = this;
    var handler = new MouseEventHandler();
    handler.onMouseDown = true;
    handler.onEvent = function (event)
    {
        self.select(event.hit ? event.hit.node : null);
    };
    runtime.addEventHandler(handler);
}

AkPmiUnleashed.prototype.select = function (node)
{
    while (this.lit.length > 0)
    {
        var change = this.lit.pop();
        change.material.diffuseColor.set(change.d[0], change.d[1], change.d[2]);
        change.material.emissiveColor.set(change.e[0], change.e[1], change.e[2]);
    }

    for (var i = 0; node && i < this.pmis.length; i++)
    {
        if (node.name.indexOf(this.pmis[i].name) != 0)
        {
            continue;
        }
        for (var j = 0; j < this.pmis[i].meshes.length; j++)
        {
            var material = this.pmis[i].meshes[j].material;
            var d = material.diffuseColor;
            var e = material.emissiveColor;
            this.lit.push({ material: material, d: [d.r, d.g, d.b], e: [e.r, e.g, e.b] });
            d.set(this.highlightDiffuseColor.r, this.highlightDiffuseColor.g, this.highlightDiffuseColor.b);
            e.set(this.highlightEmissiveColor.r, this.highlightEmissiveColor.g, this.highlightEmissiveColor.b);
        }
    }
};
