/*
 * Walks a method body with the dependency walker, so every dependency the base type records is
 * still added, while also tallying size and complexity metrics. Each statement override bumps the
 * counters it concerns and then walks its children, either through the base visit or through
 * HandleIndentation, which wraps the walk in one indentation level. Counters only ever grow, so
 * the properties reflect everything this instance has walked and are read after the walk.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using ZalvaNia.Model;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis;

namespace ZalvaNia {
    public class MethodBodyVisitor : DependencyVisitor {
        /// <summary>
        /// The two complexity values differ only on switch statements: each case or pattern label
        /// adds one here, while the modified value adds one per switch. A switch with three case
        /// labels and a default adds 3 here and 1 to the modified value, since the default label is
        /// not counted.
        /// </summary>
        public int CyclomaticComplexity => _cyclomaticComplexity;
        public int ModifiedCyclomaticComplexity => _modifiedCyclomaticComplexity;
        /// <summary>
        /// Counts each &amp;&amp; and || token separately from both complexity values; a &amp;&amp;
        /// b || c yields 2.
        /// </summary>
        public int LogicalOperatorCount => _logicalOperatorCount;

        /// <summary>
        /// Blocks are not counted, only the statements inside them; an if with an else-if counts
        /// twice, because the else-if is visited as its own if statement.
        /// </summary>
        public int StatementCount => _statementCount;

        public int MaxIndentationDepth => _maxIndentationDepth;

        /// <summary>
        /// A body with no branches has complexity 1, and each branch adds one.
        /// </summary>
        private int _cyclomaticComplexity = 1;
        private int _modifiedCyclomaticComplexity = 1;
        private int _maxIndentationDepth = 0;
        private int _currentIndentationDepth = 0;
        private int _logicalOperatorCount = 0;
        private int _statementCount = 0;
        public MethodBodyVisitor(SemanticModel model, ProgrammingElement from, IDependencyEndpointResolver resolver)
            : base(model, from, resolver) {
        }

        public override void VisitBinaryExpression(BinaryExpressionSyntax node) {
            if (node.OperatorToken.IsKind(SyntaxKind.AmpersandAmpersandToken)
                || node.OperatorToken.IsKind(SyntaxKind.BarBarToken)) {
                _logicalOperatorCount++;
            }
            // The base call keeps recording user-defined operators as call dependencies.
            base.VisitBinaryExpression(node);
        }

        /// <summary>
        /// Depth is raised only around the children of block-forming statements, or around an if
        /// or else branch, which is visited itself so that a branch without braces is counted. A for
        /// loop inside an if body yields a maximum depth of 2.
        /// </summary>
        void HandleIndentation(SyntaxNode node, bool visitNode = false) {
            _currentIndentationDepth++;
            _maxIndentationDepth = int.Max(_currentIndentationDepth, _maxIndentationDepth);
            // Visit dispatches to the node's own override, so a branch statement is counted. The
            // other path must use DefaultVisit, because calling Visit on the node being handled
            // would re-enter the same override without end.
            if (visitNode) {
                Visit(node);
            } else {
                DefaultVisit(node);
            }
            _currentIndentationDepth--;
        }

        public override void VisitLocalFunctionStatement(LocalFunctionStatementSyntax node) {
            _statementCount++;
            HandleIndentation(node);
        }

        public override void VisitLocalDeclarationStatement(LocalDeclarationStatementSyntax node) {
            _statementCount++;
            // The base records a non-var declared type as a use before walking the declarators.
            base.VisitLocalDeclarationStatement(node);
        }

        public override void VisitExpressionStatement(ExpressionStatementSyntax node) {
            _statementCount++;
            base.VisitExpressionStatement(node);
        }

        /// <summary>
        /// Empty, goto, break and continue statements are only counted; their children are not
        /// walked.
        /// </summary>
        public override void VisitEmptyStatement(EmptyStatementSyntax node) {
            _statementCount++;
        }

        public override void VisitLabeledStatement(LabeledStatementSyntax node) {
            _statementCount++;
            base.VisitLabeledStatement(node);
        }

        public override void VisitGotoStatement(GotoStatementSyntax node) {
            _statementCount++;
        }

        public override void VisitBreakStatement(BreakStatementSyntax node) {
            _statementCount++;
        }

        public override void VisitContinueStatement(ContinueStatementSyntax node) {
            _statementCount++;
        }

        public override void VisitReturnStatement(ReturnStatementSyntax node) {
            _statementCount++;
            base.VisitReturnStatement(node);
        }

        public override void VisitThrowStatement(ThrowStatementSyntax node) {
            _statementCount++;
            base.VisitThrowStatement(node);
        }

        public override void VisitYieldStatement(YieldStatementSyntax node) {
            _statementCount++;
            base.VisitYieldStatement(node);
        }

        public override void VisitWhileStatement(WhileStatementSyntax node) {
            // Loops add one branch to both complexity values, and their whole node, condition
            // included, is walked one level deeper.
            _statementCount++;
            _cyclomaticComplexity++;
            _modifiedCyclomaticComplexity++;
            HandleIndentation(node);
        }

        public override void VisitDoStatement(DoStatementSyntax node) {
            _statementCount++;
            _cyclomaticComplexity++;
            _modifiedCyclomaticComplexity++;
            HandleIndentation(node);
        }

        public override void VisitForStatement(ForStatementSyntax node) {
            _statementCount++;
            _cyclomaticComplexity++;
            _modifiedCyclomaticComplexity++;
            HandleIndentation(node);
        }

        public override void VisitForEachStatement(ForEachStatementSyntax node) {
            _statementCount++;
            _cyclomaticComplexity++;
            _modifiedCyclomaticComplexity++;
            HandleIndentation(node);
        }

        public override void VisitUsingStatement(UsingStatementSyntax node) {
            // These block-forming statements add depth and a statement but no branch.
            _statementCount++;
            HandleIndentation(node);
        }

        public override void VisitFixedStatement(FixedStatementSyntax node) {
            _statementCount++;
            HandleIndentation(node);
        }

        public override void VisitCheckedStatement(CheckedStatementSyntax node) {
            _statementCount++;
            HandleIndentation(node);
        }

        public override void VisitUnsafeStatement(UnsafeStatementSyntax node) {
            _statementCount++;
            HandleIndentation(node);
        }

        public override void VisitLockStatement(LockStatementSyntax node) {
            _statementCount++;
            HandleIndentation(node);
        }

        public override void VisitIfStatement(IfStatementSyntax node) {
            _statementCount++;
            _cyclomaticComplexity++;
            _modifiedCyclomaticComplexity++;

            // The condition is walked at the current depth, outside the branch's indentation.
            Visit(node.Condition);
            HandleIndentation(node.Statement, true);
            if (node.Else is not null) {
                // An else-if is visited without raising depth, so a chain of if, else if and else
                // with plain bodies stays at a maximum depth of 1 and adds 2 to complexity.
                if (node.Else.Statement is IfStatementSyntax) {
                    Visit(node.Else.Statement);
                } else {
                    HandleIndentation(node.Else.Statement, true);
                }
            }
        }

        public override void VisitSwitchStatement(SwitchStatementSyntax node) {
            _statementCount++;
            _modifiedCyclomaticComplexity++;
            HandleIndentation(node);
        }

        public override void VisitCasePatternSwitchLabel(CasePatternSwitchLabelSyntax node) {
            _cyclomaticComplexity++;
            // The base walk still records dependencies in the label, such as a referenced
            // constant.
            base.VisitCasePatternSwitchLabel(node);
        }

        public override void VisitCaseSwitchLabel(CaseSwitchLabelSyntax node) {
            _cyclomaticComplexity++;
            base.VisitCaseSwitchLabel(node);
        }

        public override void VisitTryStatement(TryStatementSyntax node) {
            // Catch and finally clauses add no branch here; they are only walked one level deeper.
            _statementCount++;
            HandleIndentation(node);
        }

        /// <summary>
        /// A deconstructing foreach such as foreach (var (a, b) in pairs) is a separate syntax
        /// kind, so it repeats the foreach handling.
        /// </summary>
        public override void VisitForEachVariableStatement(ForEachVariableStatementSyntax node) {
            _statementCount++;
            _cyclomaticComplexity++;
            _modifiedCyclomaticComplexity++;
            HandleIndentation(node);
        }

    }
}
