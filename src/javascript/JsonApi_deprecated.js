
// Selmevex Core published data (format of before July 2015): the exported model as selmevexCoreData.product,
// and selmevexCoreData.getEntity(id) for the data of a CAD entity by its id.
var selmevexCoreData = new function ()
{
    this.product = {};
    this.getEntity = function (id)
    {
        return idMap[id];
    };
};
