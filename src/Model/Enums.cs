namespace ZalvaNia.Model;

/// <summary>
/// Access specifier, current subset of Roslyn's Accessibility.
/// </summary>
public enum AccessSpecifier
{
    Private,
    Internal,
    Protected,
    ProtectedInternal,
    Public
}

/// <summary>
/// Refinement of Roslyn's MethodKind.
/// </summary>
public enum CSharpMethodKind
{
    Method,
    Getter,
    Setter,
    EventAdder,
    EventRemover,
    EventRaiser,
    Constructor,
    StaticConstructor,
    Destructor,
    Conversion,
    Operator,
    Other
}
 
/// <summary>
/// C# specific kind of types.
/// </summary>
public enum CSharpTypeKind
{
    Class,
    Interface,
    Record,
    Struct,
    Enum,
    Delegate,
    Attribute
}

/// <summary>
/// Kind of dependency.
/// </summary>
public enum DependencyKind
{
    Extends,
    Implements,
    Call,
    Read,
    Write,
    New,
    Uses,
    Cast,
    Attribute
}

public enum ElementKind
{
    Event,
    Field,
    Method,
    Property,
    Indexer
}

/// <summary>
/// Kind of parameter for a function.
/// Refinement of Roslyn's RefKind.
/// </summary>

public enum ParameterKind
{
    Normal,
    Ref,
    Out,
    Params,
    This,     // extension method first parameter
    In        // Read-only Ref parameter
}
