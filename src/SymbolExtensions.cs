/*
 * Helpers over Roslyn symbols that build a dotted namespace name and check whether a type derives
 * from System.Attribute.
 */
using Microsoft.CodeAnalysis;

namespace ZalvaNia
{
    public class SymbolExtensions
    {
        public static String GetFullNamespaceName(INamespaceSymbol ns)
        {
            // The global namespace yields null and ends the recursion, so nested namespaces A, B
            // and C give "A.B.C".
            if (ns == null || ns.IsGlobalNamespace)
            {
                return null;
            }

            if (ns.ContainingNamespace != null && !ns.ContainingNamespace.IsGlobalNamespace)
            {
                return GetFullNamespaceName(ns.ContainingNamespace) + "." + ns.Name;
            }

            return ns.Name;
        }

        public static bool IsAttribute(INamedTypeSymbol symbol)
        {
            while (true)
            {
                if (symbol == null)
                {
                    return false;
                }

                // Walks the base-type chain, so a class two levels below System.Attribute also
                // counts; reaching a null base type returns false.
                if (Equals(GetFullNamespaceName(symbol.ContainingNamespace), "System") &&
                    Equals(symbol.Name, "Attribute"))
                {
                    return true;
                }

                symbol = symbol.BaseType;
            }
        }
    }
}
