/*
 * Maps Roslyn symbols to model elements by a string key: the assembly name for an assembly symbol,
 * otherwise the containing assembly's name, a colon and the symbol's display text.
 */
using Microsoft.CodeAnalysis;
using ZalvaNia.Model;

namespace ZalvaNia;

public class SymbolTable
{
    private readonly Dictionary<string, Element> _table = new(5000);
    
    public int Count => _table.Count;

    /// <summary>
    /// Dictionary.Add throws on a key that is already present.
    /// </summary>
    public void Add(ISymbol symbol, Element element)
    {
        if (symbol is IAssemblySymbol)
        {
            _table.Add(symbol.Name, element);
        } 
        else
        {
            string key = symbol.ContainingAssembly.Name + ":" + symbol;
            _table.Add(key, element);
        }
    }

    /// <summary>
    /// Keys the element by a name the caller chooses, under the symbol's assembly, and keeps the
    /// first element stored for that key.
    /// </summary>
    public bool Add(ISymbol symbol, string nameKey, Element element)
    {
        string key = symbol.ContainingAssembly.Name + ":" + nameKey;
        // return value true means the key was added
        if (_table.TryGetValue(key, out _))
        {
            return false;
        }
        _table.Add(key, element);
        return true;
    }

    /// <summary>
    /// Rebinds the key of old's symbol to m, adding it if old was not present.
    /// </summary>
    public void Replace(Method old, Method m)
    {
        string key = $"{old.Symbol.ContainingAssembly.Name}:{old.Symbol}";
        _table.Remove(key);
        _table.Add(key, m);
    }
    
    public Element this[ISymbol symbol]
    {
        get
        {
            if (symbol is IAssemblySymbol)
            {
                if (_table.TryGetValue(symbol.Name, out var assembly))
                {
                    return assembly;
                }
            }
            else
            {
                string key = symbol.ContainingAssembly.Name + ":" + symbol;
                if (_table.TryGetValue(key, out var element))
                {
                    return element;
                }
            }

            // An unknown symbol yields null.
            return null;
        }
    }
}
