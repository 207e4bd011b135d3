// Selmevex Core view colour overrides, for Acrobat's 3D JavaScript runtime.
// new AkViewColors({viewId: [entry, ...], ...}), an entry being {"fa": face index, "pa": owner part or body id, "c": [r, g, b]},
// {"id": part occurrence id, "c": [r, g, b], "o": opacity} or {"id": part occurrence id, "o": opacity}.
// A node stands for the CAD entity whose id ends its name after a '#'; a face is the mesh of its index below its owner.
// runtime.viewColors.apply(viewId) shows a view's colours; apply(null) gives the model back its own.

function akMeshesOf(id)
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

function AkViewColors(views)
{
    this.views = views;
    this.changed = [];
    runtime.viewColors = this;
}

AkViewColors.prototype.apply = function (viewId)
{
    while (this.changed.length > 0)
    {
        var change = this.changed.pop();
        change.mesh.material.diffuseColor.set(change.r, change.g, change.b);
        change.mesh.opacity = change.o;
    }

    var entries = this.views[viewId] || [];
    for (var i = 0; i < entries.length; i++)
    {
        var entry = entries[i];
        var meshes = akMeshesOf(entry.fa === undefined ? entry.id : entry.pa);
        if (entry.fa !== undefined)
        {
            meshes = meshes.slice(entry.fa, entry.fa + 1);
        }
        for (var j = 0; j < meshes.length; j++)
        {
            var color = meshes[j].material.diffuseColor;
            this.changed.push({ mesh: meshes[j], r: color.r, g: color.g, b: color.b, o: meshes[j].opacity });
            if (entry.c)
            {
                color.set(entry.c[0], entry.c[1], entry.c[2]);
            }
            if (entry.o !== undefined)
            {
                meshes[j].opacity = entry.o;
            }
        }
    }
};
