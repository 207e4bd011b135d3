
// Selmevex Core published data in an XFA script object: form scripts read the exported model as <script object>.product.
var data = new function ()
{
    this.product = {};
};
var product = data.product;
