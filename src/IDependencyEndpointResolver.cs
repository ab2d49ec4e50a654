/*
 * Declares lookups that turn a Roslyn symbol or type symbol into its model element.
 */
using Microsoft.CodeAnalysis;
using ZalvaNia.Model;

namespace ZalvaNia;

public interface IDependencyEndpointResolver
{
    ProgrammingElement ResolveEndpoint(ISymbol targetSymbol);

    ProgrammingElement ResolveTypeEndpoint(ITypeSymbol targetSymbol);
}
