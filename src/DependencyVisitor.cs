using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using ZalvaNia.Model;

namespace ZalvaNia {
    /// <summary>
    /// Walks one syntax subtree and records each resolved dependency on the single element passed
    /// as the source. The symbol stack holds symbols already recorded by an enclosing node, so
    /// identifiers and member accesses beneath it are not recorded a second time as reads.
    /// </summary>
    public class DependencyVisitor : CSharpSyntaxWalker {
        private readonly SemanticModel _model;
        private readonly ProgrammingElement _from;
        private readonly IDependencyEndpointResolver _resolver;
        private readonly Stack<ISymbol> _symbolStack = new();

        public DependencyVisitor(SemanticModel model, ProgrammingElement from, IDependencyEndpointResolver resolver) {
            _model = model;
            _from = from;
            _resolver = resolver;
        }

        public SyntaxNode LastVisited { get; private set; }

        /// <summary>
        /// Records the last non-null node before descending, so it names the node being processed
        /// if a visit fails.
        /// </summary>
        public override void Visit(SyntaxNode? node) {
            if (node is not null) {
                LastVisited = node;
            }

            base.Visit(node);
        }

        protected void AddDependency(ISymbol targetSymbol, DependencyKind kind, int lineNumber) {
            ProgrammingElement? element;
            // The resolver is locked because several visitors may share one resolver; each call is
            // serialized on that instance.
            lock (_resolver) {
                element = _resolver.ResolveEndpoint(targetSymbol);
            }

            // Symbols the resolver cannot map to an element, for example those outside the
            // analyzed code, are dropped without error.
            if (element is not null) {
                _from.AddDependency(element, kind, lineNumber);
            }
        }

        protected void AddDependency(SyntaxNode node, DependencyKind kind, int lineNumber) {
            ISymbol? symbol = _model.GetSymbolInfo(node)
                                    .Symbol;
            // Exclude local variables and method parameters as they are considered internal to the method
            // and should not be treated as external dependencies.
            if (symbol is not null && symbol.Kind is not SymbolKind.Local and not SymbolKind.Parameter) {
                AddDependency(symbol, kind, lineNumber);
            }
        }

        private static int GetStartLineNumber(SyntaxNode node) {
            FileLinePositionSpan pos = node.GetLocation()
                                           .GetLineSpan();
            // Roslyn line positions are zero-based, so 1 is added: a node on the first line
            // reports 1.
            return pos.StartLinePosition.Line + 1;
        }

        private static int GetEndLineNumber(SyntaxNode node) {
            FileLinePositionSpan pos = node.GetLocation()
                                           .GetLineSpan();
            return pos.EndLinePosition.Line + 1;
        }

        private static int GetLineNumber(SyntaxToken token) {
            FileLinePositionSpan pos = token.GetLocation()
                                            .GetLineSpan();
            return pos.StartLinePosition.Line + 1;
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node) {
            // The invocation's own symbol, not its expression's: calling a delegate variable
            // binds the name to the variable, but the invocation to the delegate's Invoke method.
            ISymbol? symbol = _model.GetSymbolInfo(node)
                                    .Symbol;
            if (symbol is IMethodSymbol invocationTarget) {
                // Calls to local functions are not recorded as dependencies, but their arguments
                // are still walked.
                if (invocationTarget.MethodKind is not MethodKind.LocalFunction) {
                    ISymbol dependencySymbol = invocationTarget;
                    // A method called in extension form is recorded as its static definition, so
                    // `list.Foo()` and `Ext.Foo(list)` give the same target.
                    if (invocationTarget is { IsExtensionMethod: true, ReducedFrom: not null }) {
                        dependencySymbol = invocationTarget.ReducedFrom;
                    } else if (invocationTarget.MethodKind is MethodKind.DelegateInvoke) {
                        dependencySymbol = invocationTarget.ContainingType;
                    }

                    AddDependency(dependencySymbol, DependencyKind.Call, GetEndLineNumber(node));
                }

                // Pushing the target keeps the member access or identifier naming the method from
                // also being recorded as a read.
                _symbolStack.Push(invocationTarget);
                // CSharpSyntaxWalker visits child methods of the current syntax node
                DefaultVisit(node);
                _symbolStack.Pop();
            } else {
                // CSharpSyntaxWalker visits child methods of the current syntax node
                DefaultVisit(node);
            }
        }

        public override void VisitCatchDeclaration(CatchDeclarationSyntax node) {
            ITypeSymbol? exceptionType = _model.GetTypeInfo(node.Type)
                                                .Type;
            if (exceptionType is not null) {
                AddDependency(exceptionType, DependencyKind.Uses, GetStartLineNumber(node.Type));
            }

            // CSharpSyntaxWalker visits child methods of the current syntax node
            DefaultVisit(node);
        }

        public override void VisitTypeOfExpression(TypeOfExpressionSyntax node) {
            ITypeSymbol? typeArg = _model.GetTypeInfo(node.Type)
                                         .Type;
            if (typeArg is not null) {
                AddDependency(typeArg, DependencyKind.Uses, GetStartLineNumber(node.Type));
            }

            // CSharpSyntaxWalker visits child methods of the current syntax node
            DefaultVisit(node);
        }

        public override void VisitAssignmentExpression(AssignmentExpressionSyntax node) {
            // Target of assignment (usually a property)
            ISymbol? leftSymbol = _model.GetSymbolInfo(node.Left)
                                        .Symbol;
            // Writes to locals and parameters are not dependencies; the right-hand side is still
            // walked either way.
            if (leftSymbol is not null && leftSymbol.Kind is not SymbolKind.Local and not SymbolKind.Parameter) {
                AddDependency(leftSymbol, DependencyKind.Write, GetEndLineNumber(node.Left));

                // Pushed so the left-hand identifier is not recorded again as a read of the same
                // symbol.
                _symbolStack.Push(leftSymbol);

                // CSharpSyntaxWalker visits child methods of the current syntax node
                DefaultVisit(node);

                _symbolStack.Pop();
            } else {
                // CSharpSyntaxWalker visits child methods of the current syntax node
                DefaultVisit(node);
            }
        }

        /// <summary>
        /// The constructor is recorded as New at the line of the `new` keyword.
        /// </summary>
        public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node) {
            ISymbol? symbol = _model.GetSymbolInfo(node)
                                    .Symbol;
            if (symbol is not null) {
                AddDependency(symbol, DependencyKind.New, GetLineNumber(node.NewKeyword));
            }

            // Only the arguments and the initializer are walked, not the type name, so the created
            // type is not also recorded as a read or use.
            if (node.ArgumentList is not null) {
                DefaultVisit(node.ArgumentList);
            }

            if (node.Initializer is not null) {
                Visit(node.Initializer);
            }
        }

        public override void VisitConstructorInitializer(ConstructorInitializerSyntax node) {
            ISymbol? symbol = _model.GetSymbolInfo(node)
                                    .Symbol;
            if (symbol is not null) {
                AddDependency(symbol, DependencyKind.Call, GetLineNumber(node.ThisOrBaseKeyword));
            }

            // CSharpSyntaxWalker visits child methods of the current syntax node
            DefaultVisit(node);
        }

        public override void VisitPrefixUnaryExpression(PrefixUnaryExpressionSyntax node) {
            if (node.OperatorToken.IsKind(SyntaxKind.PlusPlusToken)
                || node.OperatorToken.IsKind(SyntaxKind.MinusMinusToken)) {
                AddDependency(node.Operand, DependencyKind.Write, GetEndLineNumber(node.Operand));
            }

            // User-defined operators are recorded as calls; built-in operators on primitive types
            // have no declaring element.
            if (_model.GetSymbolInfo(node)
                      .Symbol is IMethodSymbol { MethodKind: not MethodKind.BuiltinOperator } operatorSymbol) {
                AddDependency(operatorSymbol, DependencyKind.Call, GetLineNumber(node.OperatorToken));
            }

            // CSharpSyntaxWalker visits child methods of the current syntax node
            DefaultVisit(node);
        }

        public override void VisitPostfixUnaryExpression(PostfixUnaryExpressionSyntax node) {
            if (node.OperatorToken.IsKind(SyntaxKind.PlusPlusToken)
                || node.OperatorToken.IsKind(SyntaxKind.MinusMinusToken)) {
                AddDependency(node.Operand, DependencyKind.Write, GetEndLineNumber(node.Operand));
            }

            if (_model.GetSymbolInfo(node)
                      .Symbol is IMethodSymbol { MethodKind: not MethodKind.BuiltinOperator } operatorSymbol) {
                AddDependency(operatorSymbol, DependencyKind.Call, GetLineNumber(node.OperatorToken));
            }

            // CSharpSyntaxWalker visits child methods of the current syntax node
            DefaultVisit(node);
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node) {
            string identifier = node.Identifier.Text;
            // `var` and discards never name a dependency, so they are skipped before semantic
            // lookup.
            if (identifier.Equals("var") || identifier.Equals("_")) {
                return;
            }

            ISymbol? symbol = _model.GetSymbolInfo(node)
                                    .Symbol;
            // Types, namespaces, type parameters, locals, parameters and query range variables are
            // not recorded as reads; types are recorded through declarations, casts and type
            // arguments instead.
            if (symbol is not null && !_symbolStack.Contains(symbol)) {
                switch (symbol.Kind) {
                    case SymbolKind.TypeParameter:
                    case SymbolKind.NamedType:
                    case SymbolKind.Local:
                    case SymbolKind.Parameter:
                    case SymbolKind.RangeVariable:
                    case SymbolKind.Namespace:
                        break;
                    default: {
                        // Local functions are internal to the method
                        if (symbol is not IMethodSymbol { MethodKind: MethodKind.LocalFunction }) {
                            AddDependency(symbol, DependencyKind.Read, GetLineNumber(node.Identifier));
                        }

                        break;
                    }
                }
            }
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node) {
            ISymbol? symbol = _model.GetSymbolInfo(node)
                                    .Symbol;
            // A resolved member is recorded as a read, and only the left-hand expression is walked
            // afterwards, so the member name is not recorded again by the identifier visit. In any
            // other case, such as a dynamic receiver or an error binding, the whole access is
            // walked, so the receiver's dependencies are kept.
            if (symbol is not null && !_symbolStack.Contains(symbol) && symbol.Kind is not SymbolKind.Namespace) {
                AddDependency(symbol, DependencyKind.Read, GetStartLineNumber(node.Name));

                _symbolStack.Push(symbol);

                Visit(node.Expression);

                _symbolStack.Pop();
            } else {
                // CSharpSyntaxWalker visits child methods of the current syntax node
                DefaultVisit(node);
            }
        }

        public override void VisitCastExpression(CastExpressionSyntax node) {
            // For C# 1-style casts
            ITypeSymbol? dependencySymbol = _model.GetTypeInfo(node.Type)
                                                  .Type;
            // Only named types are recorded, so casts to arrays, pointers or type parameters add
            // no Cast dependency.
            if (dependencySymbol is { Kind: SymbolKind.NamedType }) {
                AddDependency(dependencySymbol, DependencyKind.Cast, GetStartLineNumber(node.Type));
            }

            // For C# 3-style casts with implicit conversion or user defined cast operators
            if (_model.GetSymbolInfo(node)
                      .Symbol is IMethodSymbol { MethodKind: MethodKind.Conversion } operatorSymbol) {
                AddDependency(operatorSymbol, DependencyKind.Call, GetStartLineNumber(node.Type));
            }

            // Visits the cast operand
            Visit(node.Expression);
        }

        public override void VisitLocalDeclarationStatement(LocalDeclarationStatementSyntax node) {
            TypeSyntax typeSyntax = node.Declaration.Type;
            // The text comparison skips `var` declarations, whose inferred type is not recorded as
            // a use.
            if (!"var".Equals(typeSyntax.ToString())) {
                ITypeSymbol? type = _model.GetTypeInfo(typeSyntax)
                                          .Type;
                if (type is not null) {
                    AddDependency(type, DependencyKind.Uses, GetStartLineNumber(typeSyntax));
                }
            }

            // CSharpSyntaxWalker visits child methods of the current syntax node
            DefaultVisit(node);
        }

        public override void VisitAttribute(AttributeSyntax node) {
            ISymbol? symbol = _model.GetSymbolInfo(node.Name)
                                    .Symbol;
            if (symbol is not null) {
                AddDependency(symbol, DependencyKind.Attribute, GetStartLineNumber(node.Name));

                // Pushed so the attribute name resolving to its constructor is not recorded again
                // below as a read.
                _symbolStack.Push(symbol);

                // CSharpSyntaxWalker visits child methods of the current syntax node
                DefaultVisit(node);

                _symbolStack.Pop();
            } else {
                // CSharpSyntaxWalker visits child methods of the current syntax node
                DefaultVisit(node);
            }
        }

        public override void VisitBinaryExpression(BinaryExpressionSyntax node) {
            if (_model.GetSymbolInfo(node)
                      .Symbol is IMethodSymbol { MethodKind: not MethodKind.BuiltinOperator } operatorSymbol) {
                AddDependency(operatorSymbol, DependencyKind.Call, GetLineNumber(node.OperatorToken));
            }

            // The base visit dispatches the operands through overridden visits, so derived
            // visitors that call this still record operand dependencies.
            base.VisitBinaryExpression(node);
        }

        public override void VisitTypeArgumentList(TypeArgumentListSyntax node) {
            foreach (TypeSyntax type in node.Arguments) {
                if (_model.GetTypeInfo(type)
                          .Type is
                    { Kind: SymbolKind.NamedType } symbol) {
                    AddDependency(symbol, DependencyKind.Uses, GetStartLineNumber(type));
                }
            }

            // CSharpSyntaxWalker visits child methods of the current syntax node
            DefaultVisit(node);
        }

        /// <summary>
        /// Constraint children are not walked here, so a clause records each type constraint once
        /// and does not reach the type constraint visit below.
        /// </summary>
        public override void VisitTypeParameterConstraintClause(TypeParameterConstraintClauseSyntax node) {
            foreach (TypeParameterConstraintSyntax constraintNode in node.Constraints) {
                if (constraintNode is TypeConstraintSyntax tc && _model.GetTypeInfo(tc.Type)
                                                                        .Type
                        is { Kind: SymbolKind.NamedType } type) {
                    AddDependency(type, DependencyKind.Uses, GetStartLineNumber(constraintNode));
                }
            }
        }

        public override void VisitTypeConstraint(TypeConstraintSyntax node) {
            if (_model.GetTypeInfo(node.Type)
                      .Type is { Kind: SymbolKind.NamedType } type) {
                AddDependency(type, DependencyKind.Uses, GetStartLineNumber(node.Type));
            }

            // Visits type name leaves
            DefaultVisit(node);
        }
    }
}
