/*
 * Models a declared C# type as a model element that carries its kind, namespace and type
 * parameters, and links the partial declarations of one type into a doubly linked chain.
 * Persistence asks GetFieldNames for the column names and GetFields for the values, in the same
 * order. CSharpDelegate extends it with a signature and its own metadata name and visitor hook.
 */
using Microsoft.CodeAnalysis;

namespace ZalvaNia.Model;

public class CSharpType : ProgrammingElement
{
    /// <summary>
    /// Neighbours in the chain of partial declarations of the same type; both are null for a type
    /// declared once.
    /// </summary>
    private CSharpType _prev;
    private CSharpType _next;
    
    public const string MetaName = "Type";
    public interface IVisitor
    {
        void VisitType(CSharpType element);
    }
    
    public override INamedTypeSymbol Symbol => (INamedTypeSymbol) base.Symbol;

    public CSharpTypeKind Kind { get; }
    public string Namespace { get; }

    /// <summary>
    /// True for every declaration in a chain of two or more, the first one included.
    /// </summary>
    public bool IsPartial => _next != null || _prev != null;

    public List<string> TypeParameters { get; }
    
    public override string ClassName => MetaName;

    /// <summary>
    /// For Name "List", TypeParameters ["T","U"] and Namespace "Coll" this gives
    /// "Coll.List&lt;T,U&gt;"; a null list or a null namespace leaves that part out.
    /// </summary>
    protected override string LocalName
    {
        get
        {
            var name = Name;
            if (TypeParameters != null)
            {
                var typeParams = string.Join(",",TypeParameters);
                name += "<" + typeParams + ">";
            }
            if (Namespace != null)
            {
                name = Namespace + "." + name;
            }

            return name;
        }
    }

    public override string FullName
    {
        get
        {
            // A nested type is prefixed with the enclosing programming element's full name and a
            // dot; a type with no such ancestor uses its local name alone.
            ProgrammingElement parent = this.GetParent<ProgrammingElement>();
            if (parent == null)
            {
                return LocalName;    
            }
            return parent.FullName + "." + LocalName;
        }
    }

    public CSharpType(ISymbol symbol, Element parent, string name, string @namespace, int lineNumber, List<string> typeParameters, CSharpTypeKind kind): base(symbol, parent, name, lineNumber)
    {
        Namespace = @namespace;
        Kind = kind;
        TypeParameters = typeParameters;
    }

    /// <summary>
    /// Names must stay in the order in which GetFields appends the values, with the base names
    /// first.
    /// </summary>
    public static List<string> GetFieldNames(List<string> fieldNames)
    {
        ProgrammingElement.GetFieldNames(fieldNames);
        fieldNames.Add("Kind");
        fieldNames.Add("Namespace");
        fieldNames.Add("IsPartial");
        fieldNames.Add("TypeParameters");
        fieldNames.Add("PreviousId");
        return fieldNames;
    }
        
    public override void GetFields(List<object> fields)
    {
        base.GetFields(fields);
        fields.Add(Kind.ToString());
        fields.Add(Namespace);
        fields.Add(IsPartial);
        fields.Add(TypeParameters);
        // A declaration after the first stores the Id of the one before it; the first stores 0.
        fields.Add(_prev?.Id ?? 0);
    }

    public void AddPartialDeclaration(CSharpType partialDeclaration)
    {
        // Find the end of partial declarations linked list and add it to the end
        CSharpType last = this;
        while (last._next != null)
        {
            last = last._next;
        }
        // Because the walk starts from this node, the method can be called on any declaration in
        // the chain, and the new one always lands at the tail.
        last._next = partialDeclaration;
        partialDeclaration._prev = last;
    }    
    
    public override void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
            v.VisitType(this);
        else
            base.Accept(visitor);
    }
}

public class CSharpDelegate(
    ISymbol symbol,
    Element parent,
    string name,
    string nameSpace,
    int lineNumber,
    FunctionType signature,
    List<string> typeParameters) : CSharpType(symbol, parent, name, nameSpace, lineNumber, typeParameters, CSharpTypeKind.Delegate)
{
    public const string MetaName = "Delegate";
    
    public interface IVisitor
    {
        void VisitDelegate(CSharpDelegate element);
    }
    
    public FunctionType Signature { get; } = signature;

    public override string ClassName => MetaName;

    public override void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
            v.VisitDelegate(this);
        else
            base.Accept(visitor);
    }

    /// <summary>
    /// Appends Signature after the type's names, matching GetFields, which stores the signature's
    /// string form such as "(int;ref string):bool".
    /// </summary>
    public static List<string> GetFieldNames(List<string> fieldNames)
    {
        CSharpType.GetFieldNames(fieldNames);
        fieldNames.Add("Signature");
        return fieldNames;
    }
    
    public override void GetFields(List<object> fields)
    {
        base.GetFields(fields);
        fields.Add(Signature.ToString());
    }
}
