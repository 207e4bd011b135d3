
// Selmevex Core published data for the PDF's document scripts: the exported model as selmevexCoreData.product.
var selmevexCoreData = new function ()
{
    this.product = {};
};
