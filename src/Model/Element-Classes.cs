/*
 * Builds a tree of code-model elements (root, modules, source files and programming elements) in
 * which each node keeps its parent and a list of children, and finds its semantic model, source
 * file path and full name by walking up the parent chain. Each class supplies a meta name and
 * writes its values through GetFields in the same order as the names its static GetFieldNames
 * appends; most classes add their base class's columns first, so a storage layer can pair names
 * and values by position. Traversal uses double dispatch: Accept checks whether the visitor
 * implements the class's own nested IVisitor, and otherwise hands over to the base class's Accept,
 * ending in Element.Accept. ProgrammingElement numbers its instances from a static counter that
 * Root's constructor resets, and keeps a list of dependencies without duplicates.
 */
using Microsoft.CodeAnalysis;

namespace ZalvaNia.Model;

/// <summary>
/// Base class for all model elements.
/// </summary>
public abstract class Element : IStorableWithChildren<Element>
{
    /// <summary>
    /// Parent entity.
    /// </summary>
    protected Element Parent { get; }

    /// <summary>
    /// List of child entities.
    /// </summary>
    public List<Element> Children { get; }

    /// <summary>
    /// Name of the element type (e.g. Class, Parameter, ...)
    /// </summary>
    public abstract string ClassName { get; }

    /// <summary>
    /// Name of the element (e.g. class name, namespace name, ...)
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Return the values of all fields for this element.
    /// </summary>
    public abstract void GetFields(List< object > fields);

    /// <summary>
    /// Source semantic model
    /// </summary>
    public virtual SemanticModel Model => Parent?.Model;

    /// <summary>
    /// Full name of the model element.
    /// </summary>
    public virtual string FullName => Name;

    /// <summary>
    /// Method to return the name of the element only.
    /// The full name is constructed by prefixing the parent's full name to this name.
    /// </summary>
    protected virtual string LocalName => Name;

    /// <summary>
    /// Path of the file the element is defined in.
    /// </summary>
    public virtual string SourceFilePath => Parent?.SourceFilePath;

    /// <summary>
    /// Elements without a source position report -1; ProgrammingElement overrides this with the
    /// line passed to its constructor.
    /// </summary>
    public virtual int LineNumber => -1;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="parent">parent node of this model element.</param>
    protected Element(Element parent)
    {
        Parent = parent;
        // Children starts empty and, being get-only, is never replaced, so callers can add to it
        // without a null check.
        Children = new List<Element>();
    }

    /// <summary>
    /// Add a child element.
    /// </summary>
    /// <param name="child">child element</param>
    public void AddChild(Element child)
    {
        // The child's Parent is fixed by the child's own constructor, so adding it here under a
        // different element leaves the downward and upward links disagreeing.
        Children.Add(child);
    }

    /// <summary>
    /// Return an enclosing entity of any type.
    /// </summary>
    public T GetParent<T>() where T : Element
    {
        // Starts at the direct parent, not at this element, and returns the nearest ancestor of
        // type T, or null once the top (whose Parent is null) is passed; in a tree Root > Module >
        // SourceFile > Method, GetParent<Module>() on the Method skips the SourceFile and returns
        // the Module.
        for (Element p = Parent; p != null; p = p.Parent)
        {
            if (p is T result) return result;
        }
        return null;
    }

    /// <summary>
    /// Return this element's name.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }

    /// <summary>
    /// End of the dispatch chain: a visitor implementing Element.IVisitor receives the element and
    /// must descend itself, while any other visitor is passed straight to the children, so element
    /// kinds it does not handle are walked through transparently.
    /// </summary>
    public virtual void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
        {
            v.VisitElement(this);
        }
        else
        {
            visitor.VisitChildrenOf(this);
        }
    }

    /// <summary>
    /// Each class nests its own IVisitor, so a visitor opts into each element kind separately by
    /// implementing the matching interfaces.
    /// </summary>
    public interface IVisitor
    {
        void VisitElement(Element e);
    }
}

/// <summary>
/// Base class for elements associated with a type, e.g. variables, parameters, methods, indexers.
/// </summary>
public class ElementWithType : ProgrammingElement
{
    /// <summary>
    /// Returned by ClassName; each subclass hides this constant with its own and overrides
    /// ClassName to match.
    /// </summary>
    public const string MetaName = "TypedElement";

    public AType Type { get; }

    public ElementKind Kind { get; }

    public override string ClassName => MetaName;

    public ElementWithType(ISymbol symbol, Element parent, string name, int lineNo, AType type, ElementKind kind) : base(symbol, parent, name, lineNo)
    {
        Type = type;
        Kind = kind;
    }

    /// <summary>
    /// Names are appended in the order GetFields appends values: the ProgrammingElement columns
    /// first, then Type and Kind.
    /// </summary>
    public static List< string > GetFieldNames(List< string > fieldNames)
    {
        ProgrammingElement.GetFieldNames(fieldNames);
        fieldNames.Add("Type");
        fieldNames.Add("Kind");
        return fieldNames;
    }

    /// <summary>
    /// Type is written as its ToString text and Kind as the enum member's name, so both columns
    /// hold strings.
    /// </summary>
    public override void GetFields(List< object > fields)
    {
        base.GetFields(fields);
        fields.Add(Type.ToString());
        fields.Add(Kind.ToString());
    }

    /// <summary>
    /// A visitor without ElementWithType.IVisitor falls through to ProgrammingElement.Accept and
    /// from there up to Element.Accept, so the most specific interface the visitor implements wins.
    /// </summary>
    public override void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
        {
            v.VisitElementWithType(this);
        }
        else
        {
            base.Accept(visitor);
        }
    }

    public interface IVisitor
    {
        void VisitElementWithType(ElementWithType element);
    }
}

/// <summary>
/// Enum member stored with only the ProgrammingElement columns, since it adds no fields of its own.
/// </summary>
public class EnumMember : ProgrammingElement
{
    public const string MetaName = "EnumMember";

    public override string ClassName => MetaName;

    public EnumMember(ISymbol symbol, Element parent, string name, int lineNo) : base(symbol, parent, name, lineNo)
    {
    }

    public static List< string > GetFieldNames(List< string > fieldNames)
    {
        ProgrammingElement.GetFieldNames(fieldNames);
        return fieldNames;
    }

    public override void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
        {
            v.VisitEnumMember(this);
        }
        else
        {
            base.Accept(visitor);
        }
    }

    public interface IVisitor
    {
        void VisitEnumMember(EnumMember element);
    }
}

public class Indexer : ElementWithType
{
    public const string MetaName = "Indexer";

    public override string ClassName => MetaName;

    /// <summary>
    /// The constructor only accepts a FunctionType, so this cast back from Type holds for every
    /// Indexer.
    /// </summary>
    public FunctionType Signature => (FunctionType) Type;

    protected override string LocalName
    {
        get
        {
            String sig = string.Join(";", Signature.Parameters.Select(p => p.ToString()));
            return Name + '[' + sig + ']';
        }
    }

    public Indexer(ISymbol symbol, Element parent, string name, int lineNo, FunctionType type) : base(symbol, parent, name, lineNo, type, ElementKind.Indexer)
    {
    }

    public static List< string > GetFieldNames(List< string > fieldNames)
    {
        ElementWithType.GetFieldNames(fieldNames);
        return fieldNames;
    }

    public override void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
        {
            v.VisitIndexer(this);
        }
        else
        {
            base.Accept(visitor);
        }
    }

    public interface IVisitor
    {
        void VisitIndexer(Indexer element);
    }
}

/// <summary>
/// Method-like member, covering accessors, constructors, operators and similar kinds, plus code
/// metrics.
/// </summary>
public sealed class Method : ElementWithType
{
    public const string MetaName = "Method";

    public FunctionType Signature => (FunctionType)Type;

    /// <summary>
    /// -1 marks a metric that has not been computed; the setters are public so code outside this
    /// class can fill the metrics in later.
    /// </summary>
    public int CyclomaticComplexity { get; set; } = -1;

    public int ModifiedCyclomaticComplexity { get; set; } = -1;

    public int MaxIndentationDepth { get; set; } = -1;

    public int StatementCount { get; set; } = -1;

    public int LogicalOperatorCount { get; set; } = -1;

    /// <summary>
    /// When null, LocalName omits the angle brackets; an empty list still produces an empty pair.
    /// </summary>
    public List<string> TypeParameters { get; }

    public CSharpMethodKind MethodKind { get; }

    public override string ClassName => MetaName;

    /// <summary>
    /// Narrows the stored symbol; yields null when no symbol was given or it is not a method
    /// symbol.
    /// </summary>
    public override IMethodSymbol Symbol => base.Symbol as IMethodSymbol;

    /// <summary>
    /// Builds the full-name segment from name, type parameters and parameter texts so overloads
    /// differ: name M with type parameters T and U and parameters whose texts are a and b gives
    /// M&lt;T,U&gt;(a;b), and an empty TypeParameters list gives M&lt;&gt;(a;b).
    /// </summary>
    protected override string LocalName
    {
        get
        {
            String name = Name;
            if (TypeParameters != null)
            {
                String tps = string.Join(",", TypeParameters);
                name = name + '<' + tps + '>';
            }
            String sig = string.Join(";", Signature.Parameters.Select(p => p.ToString()));
            return name + '(' + sig + ')';
        }
    }

    public Method(ISymbol symbol, Element parent, string name, int lineNo, FunctionType type, List<String> typeParameters) : base(symbol, parent, name, lineNo, type, ElementKind.Method)
    {
        TypeParameters = typeParameters;
        // A null symbol counts as an ordinary method; any non-null symbol must be an
        // IMethodSymbol, or the cast below throws InvalidCastException.
        if (symbol == null)
        {
            MethodKind = CSharpMethodKind.Method;
        }
        else
        {
            IMethodSymbol methodSymbol = (IMethodSymbol)symbol;
            // Explicit interface implementations count as plain methods; Roslyn kinds not listed,
            // such as local functions or lambdas, become Other.
            switch (methodSymbol.MethodKind)
            {
                case Microsoft.CodeAnalysis.MethodKind.Constructor:
                    MethodKind = CSharpMethodKind.Constructor;
                    break;
                case Microsoft.CodeAnalysis.MethodKind.Conversion:
                    MethodKind = CSharpMethodKind.Conversion;
                    break;
                case Microsoft.CodeAnalysis.MethodKind.Destructor:
                    MethodKind = CSharpMethodKind.Destructor;
                    break;
                case Microsoft.CodeAnalysis.MethodKind.EventAdd:
                    MethodKind = CSharpMethodKind.EventAdder;
                    break;
                case Microsoft.CodeAnalysis.MethodKind.EventRaise:
                    MethodKind = CSharpMethodKind.EventRaiser;
                    break;
                case Microsoft.CodeAnalysis.MethodKind.EventRemove:
                    MethodKind = CSharpMethodKind.EventRemover;
                    break;
                case Microsoft.CodeAnalysis.MethodKind.ExplicitInterfaceImplementation:
                    MethodKind = CSharpMethodKind.Method;
                    break;
                case Microsoft.CodeAnalysis.MethodKind.Ordinary:
                    MethodKind = CSharpMethodKind.Method;
                    break;
                case Microsoft.CodeAnalysis.MethodKind.UserDefinedOperator:
                    MethodKind = CSharpMethodKind.Operator;
                    break;
                case Microsoft.CodeAnalysis.MethodKind.PropertyGet:
                    MethodKind = CSharpMethodKind.Getter;
                    break;
                case Microsoft.CodeAnalysis.MethodKind.PropertySet:
                    MethodKind = CSharpMethodKind.Setter;
                    break;
                case Microsoft.CodeAnalysis.MethodKind.SharedConstructor:
                    MethodKind = CSharpMethodKind.StaticConstructor;
                    break;
                default:
                    MethodKind = CSharpMethodKind.Other;
                    break;
            }
        }
    }

    /// <summary>
    /// Order must stay in step with GetFields: the ElementWithType columns, then kind, type
    /// parameters and the five metrics.
    /// </summary>
    public static List< string > GetFieldNames(List< string > fieldNames)
    {
        ElementWithType.GetFieldNames(fieldNames);
        fieldNames.Add("MethodKind");
        fieldNames.Add("TypeParameters");
        fieldNames.Add("StatementCount");
        fieldNames.Add("CyclomaticComplexity");
        fieldNames.Add("ModifiedCyclomaticComplexity");
        fieldNames.Add("LogicalOperatorCount");
        fieldNames.Add("MaxIndentationDepth");
        return fieldNames;
    }

    /// <summary>
    /// TypeParameters is added as the list object itself, possibly null, and unset metrics appear
    /// as -1.
    /// </summary>
    public override void GetFields(List< object > fields)
    {
        base.GetFields(fields);
        fields.Add(MethodKind.ToString());
        fields.Add(TypeParameters);
        fields.Add(StatementCount);
        fields.Add(CyclomaticComplexity);
        fields.Add(ModifiedCyclomaticComplexity);
        fields.Add(LogicalOperatorCount);
        fields.Add(MaxIndentationDepth);
    }

    public override void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
        {
            v.VisitMethod(this);
        }
        else
        {
            base.Accept(visitor);
        }
    }

    public interface IVisitor
    {
        void VisitMethod(Method element);
    }
}

/// <summary>
/// Base class for all model visitors.
/// Subclass for concrete activities, e.g. metrics computations.
/// </summary>
public abstract class ModelVisitor
{
    /// <summary>
    /// Calls Accept on each direct child in list order; a Visit method that handles an element must
    /// call this itself to reach that element's children, because a handled element's children are
    /// not visited automatically.
    /// </summary>
    public void VisitChildrenOf(Element element)
    {
        foreach (var c in element.Children)
        {
            c.Accept(this);
        }
    }
}

/// <summary>
/// Model access for a module. Contains other elements.
/// </summary>
public class Module : Element
{
    public const string MetaName = "Module";

    public override string ClassName => MetaName;

    public override string Name { get; }

    /// <summary>
    /// Path to the project file.
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// Name of the associated project.
    /// </summary>
    public string ProjectName { get; }

    /// <summary>
    /// List of sister modules that this module depends upon. 
    /// </summary>
    public List<string> DependsUpon { get; }

    /// <summary>
    /// Path of the file the element is defined in.
    /// </summary>
    public override string SourceFilePath => null;

    /// <summary>
    /// Name is the project's assembly name; DependsUpon first lists the assembly names of
    /// referenced projects, then the file names of assembly metadata references, with duplicates
    /// kept.
    /// </summary>
    public Module(Solution solution, Project project, Element parent) : base(parent)
    {
        Name = project.AssemblyName;
        Path = project.FilePath;
        ProjectName = project.Name;
        DependsUpon = new List<string>();
        foreach (var refId in project.ProjectReferences)
        {
            // Project references the solution cannot resolve are skipped instead of added.
            Project refProject = solution.GetProject(refId.ProjectId);
            if (refProject != null) DependsUpon.Add(refProject.AssemblyName);
        }
        foreach (var mr in project.MetadataReferences)
        {
            // Only assembly images count, so module images are ignored; a reference displayed as
            // lib/Foo.dll adds Foo.
            if (mr.Properties.Kind == MetadataImageKind.Assembly)
            {
                string refName = mr.Display;
                if (refName != null) DependsUpon.Add(System.IO.Path.GetFileNameWithoutExtension(refName));
            }
        }
    }

    public override void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
        {
            v.VisitModule(this);
        }
        else
        {
            base.Accept(visitor);
        }
    }

    /// <summary>
    /// Module starts its own column list without a base chain; the order matches GetFields.
    /// </summary>
    public static List< string > GetFieldNames(List< string > fieldNames)
    {
        fieldNames.Add("Name");
        fieldNames.Add("Path");
        fieldNames.Add("ProjectName");
        fieldNames.Add("DependsUpon");

        return fieldNames;
    }

    public override void GetFields(List< object > fields)
    {
        fields.Add(Name);
        fields.Add(Path);
        fields.Add(ProjectName);
        fields.Add(DependsUpon);
    }

    public interface IVisitor
    {
        void VisitModule(Module element);
    }
}

/// <summary>
/// Model access for a dependency: An association to a ProgrammingElement with the line where the dependency was used.
/// </summary>
public class Dependency : IStorable
{
    /// <summary>
    /// An edge from the ProgrammingElement that owns it to Target; ownership comes from the
    /// Dependencies list it is stored in, not from a field here.
    /// </summary>
    public const string MetaName = "Dependency";

    /// <summary>
    /// Target element of the dependency.
    /// </summary>
    public ProgrammingElement Target { get; }

    /// <summary>
    /// Line number of the construct causing the dependency.
    /// </summary>
    public int LineNumber { get; }

    public DependencyKind Kind { get; }

    public string ClassName => MetaName;

    public Dependency(ProgrammingElement target, DependencyKind kind, int lineNumber)
    {
        Target = target;
        LineNumber = lineNumber;
        Kind = kind;
    }

    public override string ToString()
    {
        return $"{Kind}:{LineNumber} -> {Target.FullName}";
    }

    public static List< string > GetFieldNames(List< string > fieldNames)
    {
        fieldNames.Add("TargetId");
        fieldNames.Add("Kind");
        fieldNames.Add("LineNumber");

        return fieldNames;
    }

    public void GetFields(List< object > fields)
    {
        // The target is stored only by its Id, so a reader resolves it against elements numbered
        // by the same counter run.
        fields.Add(Target.Id);
        fields.Add(Kind.ToString());
        fields.Add(LineNumber);
    }
}

/// <summary>
/// Model access for program elements that are defined in the context of a type.
/// </summary>
public abstract class ProgrammingElement : Element
{
    /// <summary>
    /// Shared by all instances; Root's constructor resets it to 1, so ids are unique only among
    /// elements created since the last Root.
    /// </summary>
    private static int _nextId = 1;

    /// <summary>
    /// Implicitly defined identifier of this element.
    /// </summary>
    public int Id { get; } = _nextId++;

    public override int LineNumber { get; }

    public override string Name { get; }

    /// <summary>
    /// Virtual so Method can return the same symbol narrowed to IMethodSymbol.
    /// </summary>
    public virtual ISymbol Symbol { get; }

    /// <summary>
    /// Access specification - source access modifier.
    /// </summary>
    public AccessSpecifier Access { get; }

    public bool IsStatic { get; }

    public bool IsAbstract { get; }

    /// <summary>
    /// Dependencies
    /// </summary>
    public List<Dependency> Dependencies { get; } = new List<Dependency>();

    /// <summary>
    /// Recurses through parents that are ProgrammingElements and joins their names with dots; the
    /// first parent of another kind, such as a SourceFile, adds nothing, so M() under chain N &gt;
    /// C yields N.C.M().
    /// </summary>
    public override string FullName
    {
        get
        {
            if (Parent is ProgrammingElement pe)
                return pe.FullName + "." + LocalName;
            else
                return LocalName;
        }
    }

    protected ProgrammingElement(ISymbol symbol, Element parent, string name, int lineNo) : base(parent)
    {
        // A missing symbol is treated as public, and so is Roslyn's NotApplicable.
        // ProtectedOrInternal is C#'s `protected internal`; ProtectedAndInternal (`private
        // protected`) has no value of its own and is mapped to Protected.
        Symbol = symbol;
        Name = name;
        LineNumber = lineNo;

        if (symbol == null) Access = AccessSpecifier.Public;
        else switch (symbol.DeclaredAccessibility)
            {
                case Accessibility.Public:
                    Access = AccessSpecifier.Public;
                    break;
                case Accessibility.Internal:
                    Access = AccessSpecifier.Internal;
                    break;
                case Accessibility.Protected:
                case Accessibility.ProtectedAndInternal:
                    Access = AccessSpecifier.Protected;
                    break;
                case Accessibility.ProtectedOrInternal:
                    Access = AccessSpecifier.ProtectedInternal;
                    break;
                case Accessibility.Private:
                    Access = AccessSpecifier.Private;
                    break;
                default:
                    Access = AccessSpecifier.Public;
                    break;
            }

        // Without a symbol, IsStatic and IsAbstract are both false.
        IsStatic = symbol != null ? symbol.IsStatic : false;
        IsAbstract = symbol != null ? symbol.IsAbstract : false;
    }

    /// <summary>
    /// Adds an edge unless one with the same target (compared by reference), kind and line already
    /// exists, so reaching the same construct twice records it once; the lock on the list lets
    /// several threads add to one element while the existence check and the add stay together.
    /// </summary>
    public void AddDependency(ProgrammingElement target, DependencyKind kind, int lineNumber)
    {
        lock (Dependencies)
        {
            if (!Dependencies.Exists(dep => dep.Target == target && dep.Kind == kind && dep.LineNumber == lineNumber))
            {
                Dependencies.Add(new Dependency(target, kind, lineNumber));
            }
        }
    }

    public override void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
        {
            v.VisitProgrammingElement(this);
        }
        else
        {
            base.Accept(visitor);
        }
    }

    /// <summary>
    /// Protected so only subclasses chain to it; Dependencies is one column holding the list of
    /// Dependency objects, each storable on its own.
    /// </summary>
    protected static List< string > GetFieldNames(List< string > fieldNames)
    {
        fieldNames.Add("Id");
        fieldNames.Add("Name");
        fieldNames.Add("LineNumber");
        fieldNames.Add("Access");
        fieldNames.Add("IsStatic");
        fieldNames.Add("IsAbstract");
        fieldNames.Add("Dependencies");

        return fieldNames;
    }

    public override void GetFields(List< object > fields)
    {
        fields.Add(Id);
        fields.Add(Name);
        fields.Add(LineNumber);
        fields.Add(Access.ToString());
        fields.Add(IsStatic);
        fields.Add(IsAbstract);
        fields.Add(Dependencies);
    }

    /// <summary>
    /// Elements created before a new Root keep their old ids, which can then repeat among elements
    /// numbered afterwards.
    /// </summary>
    public static void ResetIdCounter()
    {
        _nextId = 1;
    }

    public interface IVisitor
    {
        void VisitProgrammingElement(ProgrammingElement element);
    }
}

/// <summary>
/// Model access for an entire source code system. 
/// Contains all modules as children.
/// </summary>
public class Root : Element
{
    public const string MetaName = "Root";

    public override string ClassName => MetaName;

    public override string Name => MetaName;

    /// <summary>
    /// Path of the file the element is defined in.
    /// </summary>
    public override string SourceFilePath => null;

    /// <summary>
    /// Creating a Root restarts numbering, so it must come before any ProgrammingElement of the
    /// same model is created.
    /// </summary>
    public Root() : base(null)
    {
        ProgrammingElement.ResetIdCounter();
    }

    public override void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
        {
            v.VisitRoot(this);
        }
        else
        {
            base.Accept(visitor);
        }
    }

    /// <summary>
    /// Root adds no columns and GetFields below writes no values, keeping both lists empty and
    /// matched.
    /// </summary>
    public static List< string > GetFieldNames(List< string > fieldNames)
    {
        return fieldNames;
    }

    public override void GetFields(List< object > fields)
    {
    }

    public interface IVisitor
    {
        void VisitRoot(Root element);
    }
}

/// <summary>
/// Model access for a source file in a module. Contains programming elements.
/// </summary>
public class SourceFile : Element
{
    /// <summary>
    /// Holds the semantic model for its subtree: Element.Model asks each parent in turn until it
    /// reaches this override.
    /// </summary>
    public const string MetaName = "SourceFile";
    /// <summary>
    /// Source semantic model
    /// </summary>
    public override SemanticModel Model { get; }

    public override string Name { get; }

    /// <summary>
    /// Path and Name are the same string given to the constructor.
    /// </summary>
    public string Path => Name;

    /// <summary>
    /// Relative path of the file in a project
    /// </summary>
    public readonly string LogicalPath;

    public override string ClassName => MetaName;

    /// <summary>
    /// Path of the file the element is defined in.
    /// </summary>
    public override string SourceFilePath => Path;

    /// <summary>
    /// Both model and logicalPath are stored as given, with no checks.
    /// </summary>
    public SourceFile(Element parent, string path, SemanticModel model, string logicalPath) : base(parent)
    {
        Name = path;
        this.Model = model;
        LogicalPath = logicalPath;
    }

    public override void Accept(ModelVisitor visitor)
    {
        if (visitor is IVisitor v)
        {
            v.VisitSourceFile(this);
        }
        else
        {
            base.Accept(visitor);
        }
    }

    /// <summary>
    /// Path and LogicalPath only; SourceFile does not chain to a base column list.
    /// </summary>
    public static List< string > GetFieldNames(List< string > fieldNames)
    {
        fieldNames.Add("Path");
        fieldNames.Add("LogicalPath");

        return fieldNames;
    }

    public override void GetFields(List< object > fields)
    {
        fields.Add(Path);
        fields.Add(LogicalPath);
    }

    public interface IVisitor
    {
        void VisitSourceFile(SourceFile element);
    }
}
