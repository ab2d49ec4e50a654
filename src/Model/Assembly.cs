/*
 * Wraps a Roslyn assembly symbol as a model element named after the assembly, with its own visitor
 * hook and a single persisted field, the name.
 */
using Microsoft.CodeAnalysis;

namespace ZalvaNia.Model;

public class Assembly(Element parent, IAssemblySymbol symbol) : Element(parent)
{
    public const string MetaName = "Assembly";
    
    public interface IVisitor
    {
        void VisitAssembly(Assembly element);
    }
    
    public IAssemblySymbol Symbol { get; } = symbol;

    public override string Name => Symbol.Name;

    public override string ClassName => MetaName;

    /// <summary>
    /// Visitors that implement IVisitor get VisitAssembly; any other visitor falls back to the base
    /// class's Accept.
    /// </summary>
    public override void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
        {
            v.VisitAssembly(this);
        }
        else
        {
            base.Accept(visitor);
        }
    }

    public static List<string> GetFieldNames(List<string> fieldNames)
    {
        fieldNames.Add("Name");
        return fieldNames;
    }
    
    public override void GetFields(List<object> fields)
    {
        fields.Add(Name);
    }
}
