/*
 * Prints each installed product, then the product kind of each command-line argument.
 */
using System;
using Quanotra.Cid;

foreach (var product in CresusProduct.GetInstalledProducts())
{
    Console.WriteLine(product);
}

foreach (var argument in args)
{
    Console.WriteLine($"{argument} : {CresusProduct.GetProductKind(argument)}");
}
