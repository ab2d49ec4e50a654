using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using ZalvaNia.Model;

namespace ZalvaNia;

/// <summary>
/// Builds the model of the chosen projects in two passes: first the declarations of every file of
/// every project, so that the symbol table knows all of them, then the dependencies and metrics of
/// the code, one file at a time in parallel. It is also the resolver that the visitors look up
/// dependency endpoints in.
/// </summary>
public class CSharpAnalyzer : IDependencyEndpointResolver
{
    private readonly SymbolTable _symbolTable = new();
    private readonly ISet<string> _analyzedFiles = new ConcurrentHashSet<string>(StringComparer.Ordinal);
    private readonly Lock _progressLock = new();
    private Action<int> _reportProgress;
    private int _reportedPercent = -1;

    // The file being declared and the walks of its code, queued while declaring it.
    private SourceFile _file;
    private List<Action> _walks;

    /// <summary>
    /// Returns null when the token was cancelled. Progress runs to 50 while the files are declared
    /// and on to 100 while their code is walked.
    /// </summary>
    public Root Analyze(Solution solution, ISet<string> projectNames, CancellationToken cancellationToken, Action<int> reportProgress)
    {
        _reportProgress = reportProgress;
        var root = new Root();
        var projects = solution.Projects
            .Where(project => project.Language == LanguageNames.CSharp && projectNames.Contains(project.Name))
            .ToList();
        var documentCount = projects.Sum(project => project.Documents.Count());
        var documentsDone = 0;
        var files = new List<(SourceFile File, List<Action> Walks)>();
        foreach (var project in projects)
        {
            var compilation = project.GetCompilationAsync(cancellationToken).Result;
            var module = new Module(solution, project, root);
            root.AddChild(module);
            var assembly = new Assembly(module, compilation.Assembly);
            module.AddChild(assembly);
            // A project that targets several frameworks gives one module per framework, all with
            // the same assembly.
            if (_symbolTable[compilation.Assembly] == null)
            {
                _symbolTable.Add(compilation.Assembly, assembly);
            }

            var projectFolder = Path.GetDirectoryName(project.FilePath);
            foreach (var document in project.Documents)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                if (_analyzedFiles.Add(document.FilePath))
                {
                    var model = document.GetSemanticModelAsync(cancellationToken).Result;
                    _file = new SourceFile(module, document.FilePath, model, Path.GetRelativePath(projectFolder, document.FilePath));
                    _walks = [];
                    module.AddChild(_file);
                    DeclareMembers(_file, ((CompilationUnitSyntax)model.SyntaxTree.GetRoot(cancellationToken)).Members);
                    files.Add((_file, _walks));
                }

                ReportProgress(++documentsDone * 50 / documentCount);
            }
        }

        root.Accept(new TypeResolvingVisitor(this));
        var filesWalked = 0;
        try
        {
            Parallel.ForEach(files, new ParallelOptions { CancellationToken = cancellationToken }, file =>
            {
                foreach (var walk in file.Walks)
                {
                    walk();
                }

                ReportProgress(50 + Interlocked.Increment(ref filesWalked) * 50 / files.Count);
            });
        }
        catch (OperationCanceledException)
        {
            return null;
        }

        ReportProgress(100);
        return root;
    }

    private void ReportProgress(int percentDone)
    {
        lock (_progressLock)
        {
            if (percentDone > _reportedPercent)
            {
                _reportedPercent = percentDone;
                _reportProgress(percentDone);
            }
        }
    }

    public ProgrammingElement ResolveEndpoint(ISymbol targetSymbol)
    {
        return targetSymbol is ITypeSymbol type ? ResolveTypeEndpoint(type) : Lookup(targetSymbol);
    }

    public ProgrammingElement ResolveTypeEndpoint(ITypeSymbol targetSymbol)
    {
        return targetSymbol switch
        {
            IArrayTypeSymbol array => ResolveTypeEndpoint(array.ElementType),
            IPointerTypeSymbol pointer => ResolveTypeEndpoint(pointer.PointedAtType),
            ITypeParameterSymbol => null,
            _ => Lookup(targetSymbol)
        };
    }

    /// <summary>
    /// The element of the symbol's original definition or, where that has none of its own (an
    /// implicit constructor, an auto-property's accessor), of its nearest containing symbol that
    /// has one; an accessor is contained in its property or event, as in the model. Null for a
    /// symbol of an assembly that was not analysed.
    /// </summary>
    private ProgrammingElement Lookup(ISymbol symbol)
    {
        if (symbol?.ContainingAssembly == null || _symbolTable[symbol.ContainingAssembly] == null)
        {
            return null;
        }

        for (var current = symbol.OriginalDefinition;
             current is not (null or INamespaceSymbol);
             current = (current as IMethodSymbol)?.AssociatedSymbol ?? current.ContainingSymbol)
        {
            if (_symbolTable[current] is ProgrammingElement element)
            {
                return element;
            }
        }

        return null;
    }

    private void DeclareMembers(Element parent, IEnumerable<MemberDeclarationSyntax> members)
    {
        foreach (var member in members)
        {
            switch (member)
            {
                case BaseNamespaceDeclarationSyntax ns:
                    DeclareMembers(parent, ns.Members);
                    break;
                case DelegateDeclarationSyntax or ClassDeclarationSyntax or StructDeclarationSyntax
                    or InterfaceDeclarationSyntax or RecordDeclarationSyntax or EnumDeclarationSyntax:
                    DeclareType(parent, member);
                    break;
                case BaseFieldDeclarationSyntax field:
                    foreach (var variable in field.Declaration.Variables)
                    {
                        var symbol = _file.Model.GetDeclaredSymbol(variable);
                        var type = symbol is IEventSymbol eventSymbol ? eventSymbol.Type : ((IFieldSymbol)symbol).Type;
                        var kind = field is EventFieldDeclarationSyntax ? ElementKind.Event : ElementKind.Field;
                        var element = new ElementWithType(symbol, parent, symbol.Name, Line(variable.Identifier), new AType(type), kind);
                        Register(parent, symbol, element);
                        Walk(element, field.AttributeLists, variable.Initializer);
                    }
                    break;
                case PropertyDeclarationSyntax property:
                {
                    var symbol = _file.Model.GetDeclaredSymbol(property);
                    var element = new ElementWithType(symbol, parent, symbol.Name, Line(property.Identifier), new AType(symbol.Type), ElementKind.Property);
                    Register(parent, symbol, element);
                    Walk(element, property.AttributeLists, property.Initializer);
                    DeclareAccessors(element, property, property.ExpressionBody, symbol.GetMethod);
                    break;
                }
                case IndexerDeclarationSyntax indexer:
                {
                    var symbol = _file.Model.GetDeclaredSymbol(indexer);
                    var element = new Indexer(symbol, parent, symbol.MetadataName, Line(indexer.ThisKeyword), new FunctionType(symbol.Type, symbol.Parameters));
                    Register(parent, symbol, element);
                    Walk(element, indexer.AttributeLists);
                    DeclareAccessors(element, indexer, indexer.ExpressionBody, symbol.GetMethod);
                    break;
                }
                case EventDeclarationSyntax @event:
                {
                    var symbol = _file.Model.GetDeclaredSymbol(@event);
                    var element = new ElementWithType(symbol, parent, symbol.Name, Line(@event.Identifier), new AType(symbol.Type), ElementKind.Event);
                    Register(parent, symbol, element);
                    Walk(element, @event.AttributeLists);
                    DeclareAccessors(element, @event, null, null);
                    break;
                }
                case BaseMethodDeclarationSyntax method:
                {
                    var symbol = _file.Model.GetDeclaredSymbol(method);
                    var identifier = method switch
                    {
                        MethodDeclarationSyntax ordinary => ordinary.Identifier,
                        ConstructorDeclarationSyntax constructor => constructor.Identifier,
                        DestructorDeclarationSyntax destructor => destructor.Identifier,
                        OperatorDeclarationSyntax @operator => @operator.OperatorToken,
                        _ => ((ConversionOperatorDeclarationSyntax)method).OperatorKeyword
                    };
                    var element = new Method(symbol, parent, symbol.MetadataName, Line(identifier), Signature(symbol), TypeParameterNames(symbol.TypeParameters));
                    Walk(element, method.AttributeLists);
                    DeclareMethod(parent, element, (method as ConstructorDeclarationSyntax)?.Initializer, method.Body, method.ExpressionBody);
                    break;
                }
            }
        }
    }

    private void DeclareType(Element parent, MemberDeclarationSyntax declaration)
    {
        var symbol = (INamedTypeSymbol)_file.Model.GetDeclaredSymbol(declaration);
        // A nested type's full name starts with the enclosing type's, which holds the namespace.
        var @namespace = parent is CSharpType ? null : SymbolExtensions.GetFullNamespaceName(symbol.ContainingNamespace);
        var typeParameters = TypeParameterNames(symbol.TypeParameters);
        CSharpType type;
        if (declaration is DelegateDeclarationSyntax @delegate)
        {
            type = new CSharpDelegate(symbol, parent, symbol.Name, @namespace, Line(@delegate.Identifier), Signature(symbol.DelegateInvokeMethod), typeParameters);
        }
        else
        {
            var kind = declaration switch
            {
                ClassDeclarationSyntax when SymbolExtensions.IsAttribute(symbol) => CSharpTypeKind.Attribute,
                ClassDeclarationSyntax => CSharpTypeKind.Class,
                StructDeclarationSyntax => CSharpTypeKind.Struct,
                InterfaceDeclarationSyntax => CSharpTypeKind.Interface,
                RecordDeclarationSyntax => CSharpTypeKind.Record,
                _ => CSharpTypeKind.Enum
            };
            type = new CSharpType(symbol, parent, symbol.Name, @namespace, Line(((BaseTypeDeclarationSyntax)declaration).Identifier), typeParameters, kind);
        }

        parent.AddChild(type);
        // Each partial declaration is an element of its own; the symbol table keeps the first.
        if (!_symbolTable.Add(symbol, symbol.ToString(), type))
        {
            ((CSharpType)_symbolTable[symbol]).AddPartialDeclaration(type);
        }

        Walk(type, declaration.AttributeLists);
        if (declaration is TypeDeclarationSyntax typeDeclaration)
        {
            DeclareMembers(type, typeDeclaration.Members);
        }
        else if (declaration is EnumDeclarationSyntax enumDeclaration)
        {
            foreach (var member in enumDeclaration.Members)
            {
                var memberSymbol = _file.Model.GetDeclaredSymbol(member);
                var element = new EnumMember(memberSymbol, type, memberSymbol.Name, Line(member.Identifier));
                Register(type, memberSymbol, element);
                Walk(element, member.AttributeLists, member.EqualsValue);
            }
        }
    }

    /// <summary>
    /// Only accessors with a body become methods; a property's or indexer's expression body is its
    /// getter.
    /// </summary>
    private void DeclareAccessors(ProgrammingElement parent, BasePropertyDeclarationSyntax declaration, ArrowExpressionClauseSyntax expressionBody, IMethodSymbol getter)
    {
        if (expressionBody != null)
        {
            DeclareMethod(parent, new Method(getter, parent, getter.MetadataName, Line(expressionBody.ArrowToken), Signature(getter), null), null, null, expressionBody);
        }

        foreach (var accessor in declaration.AccessorList?.Accessors ?? default)
        {
            if (accessor.Body != null || accessor.ExpressionBody != null)
            {
                var symbol = _file.Model.GetDeclaredSymbol(accessor);
                var method = new Method(symbol, parent, symbol.MetadataName, Line(accessor.Keyword), Signature(symbol), null);
                Walk(method, accessor.AttributeLists);
                DeclareMethod(parent, method, null, accessor.Body, accessor.ExpressionBody);
            }
        }
    }

    /// <summary>
    /// A static constructor prints the same text as the parameterless instance constructor, and the
    /// two parts of a partial method print the same text: the instance constructor and the part
    /// with the body take the symbol table's entry, so that calls resolve to them.
    /// </summary>
    private void DeclareMethod(Element parent, Method method, ConstructorInitializerSyntax initializer, BlockSyntax body, ArrowExpressionClauseSyntax expressionBody)
    {
        parent.AddChild(method);
        var hasBody = body != null || expressionBody != null;
        if (!_symbolTable.Add(method.Symbol, method.Symbol.ToString(), method) && hasBody
            && method.MethodKind != CSharpMethodKind.StaticConstructor && _symbolTable[method.Symbol] is Method old)
        {
            _symbolTable.Replace(old, method);
        }

        if (hasBody)
        {
            var file = _file;
            _walks.Add(() =>
            {
                var visitor = new MethodBodyVisitor(file.Model, method, this);
                Visit(file, visitor, [initializer, body, expressionBody]);
                method.StatementCount = visitor.StatementCount;
                method.CyclomaticComplexity = visitor.CyclomaticComplexity;
                method.ModifiedCyclomaticComplexity = visitor.ModifiedCyclomaticComplexity;
                method.LogicalOperatorCount = visitor.LogicalOperatorCount;
                method.MaxIndentationDepth = visitor.MaxIndentationDepth;
            });
        }
    }

    private void Register(Element parent, ISymbol symbol, ProgrammingElement element)
    {
        parent.AddChild(element);
        _symbolTable.Add(symbol, symbol.ToString(), element);
    }

    /// <summary>
    /// Queues a walk of the attribute lists and the code (an initializer or a value) whose
    /// dependencies are recorded on the element.
    /// </summary>
    private void Walk(ProgrammingElement element, SyntaxList<AttributeListSyntax> attributeLists, SyntaxNode code = null)
    {
        if (attributeLists.Count > 0 || code != null)
        {
            var file = _file;
            _walks.Add(() => Visit(file, new DependencyVisitor(file.Model, element, this), [..attributeLists, code]));
        }
    }

    /// <summary>
    /// Null nodes are skipped. A failure names the file and the line of the node last visited.
    /// </summary>
    private static void Visit(SourceFile file, DependencyVisitor visitor, IEnumerable<SyntaxNode> code)
    {
        foreach (var node in code.Where(node => node != null))
        {
            try
            {
                visitor.Visit(node);
            }
            catch (Exception e)
            {
                throw new AnalysisException($"{file.Path} line {Line(visitor.LastVisited.GetFirstToken())}", e);
            }
        }
    }

    private static int Line(SyntaxToken token)
    {
        return token.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
    }

    private static FunctionType Signature(IMethodSymbol method)
    {
        return new FunctionType(method.ReturnType, method.Parameters);
    }

    private static List<string> TypeParameterNames(IEnumerable<ITypeParameterSymbol> typeParameters)
    {
        var names = typeParameters.Select(typeParameter => typeParameter.Name).ToList();
        return names.Count > 0 ? names : null;
    }
}
