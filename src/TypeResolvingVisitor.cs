/*
 * Adds dependencies between model elements from their type information, using the resolver to map
 * Roslyn types to model endpoints. Typed members record Uses for their type, methods, delegates
 * and indexers record Uses for their return and parameter types, and types record Extends and
 * Implements. Types that the resolver cannot map are skipped.
 */
using Microsoft.CodeAnalysis;
using ZalvaNia.Model;

namespace ZalvaNia;

public class TypeResolvingVisitor(IDependencyEndpointResolver resolver)
    : ModelVisitor, ElementWithType.IVisitor, Method.IVisitor, CSharpDelegate.IVisitor,
        Indexer.IVisitor, CSharpType.IVisitor
{
    private void AddDependencyFrom(ProgrammingElement from, ITypeSymbol type)
    {
        if (type != null)
        {
            var to = resolver.ResolveTypeEndpoint(type);
            if (to != null)
            {
                // Every edge carries the element's own line number.
                from.AddDependency(to, DependencyKind.Uses, from.LineNumber);
            }

            // Check if the type is generic and the type arguments are defined in our model.
            if (type is INamedTypeSymbol typeSymbol)
            {
                // Type arguments are followed recursively, so Dictionary<string, List<Foo>> also
                // yields a Uses edge to Foo when Foo resolves.
                foreach (var typeArg in typeSymbol.TypeArguments)
                {
                    AddDependencyFrom(from, typeArg);
                }
            }
        }
    }

    private void AddDependencyFromSignature(ProgrammingElement from, FunctionType signature)
    {
        AddDependencyFrom(from, signature.Type);
        foreach (var param in signature.Parameters)
        {
            AddDependencyFrom(from, param.Type);
        }
    }

    public void VisitElementWithType(ElementWithType element)
    {
        AddDependencyFrom(element, element.Type.Type);
    }

    public void VisitMethod(Method element)
    {
        AddDependencyFromSignature(element, element.Signature);
    }

    public void VisitDelegate(CSharpDelegate element)
    {
        AddDependencyFromSignature(element, element.Signature);
    }

    public void VisitIndexer(Indexer element)
    {
        AddDependencyFromSignature(element, element.Signature);
    }

    public void VisitType(CSharpType element)
    {
        var typeSymbol = element.Symbol;
        if (typeSymbol != null)
        {
            if (typeSymbol.BaseType != null)
            {
                var retType = resolver.ResolveTypeEndpoint(typeSymbol.BaseType);
                if (retType != null)
                {
                    element.AddDependency(retType, DependencyKind.Extends, element.LineNumber);
                }
            }

            // Interfaces holds only the interfaces the type lists directly.
            foreach (var typeInterface in typeSymbol.Interfaces)
            {
                var retType = resolver.ResolveTypeEndpoint(typeInterface);
                if (retType != null)
                {
                    element.AddDependency(retType, DependencyKind.Implements, element.LineNumber);
                }
            }
        }

        // This is the only visit method here that descends into children, so a type's members are
        // reached through it; the other visit methods stop at their own element.
        VisitChildrenOf(element);
    }
}
