using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Skybound.Syntax.Bnf
{
    internal class BnfCompilation
    {
        public static Expression<BnfCompiledFunction> CompilePublicFunction(BnfLibrary library, BnfExpression expression)
        {
            return new BnfExpressionCompiler(library).CompilePublicFunction(expression);
        }

        public static Expression<BnfLibraryFunction> CompileLibraryFunction(BnfLibrary library, BnfExpression expression)
        {
            return new BnfExpressionCompiler(library).CompileLibraryFunction(expression);
        }

        /// <summary>
        /// Used to convert a BNF expression tree into an expression tree that compares to <see cref="System.Linq.Expressions.Expression"/>.
        /// </summary>
        private class BnfExpressionCompiler : BnfExpressionVisitor<Expression<Func<bool>>>, IBnfCompilationContext
        {
            #region Fields

            /// <summary>
            /// Gets the <see cref="BnfLibrary"/> for which the expression is being compiled.
            /// </summary>
            private readonly BnfLibrary Library;

            private readonly ParameterExpression _ReaderParameter = Expression.Parameter(typeof(TokenReader), "reader");
            private readonly ParameterExpression _ResultParameter = Expression.Parameter(typeof(BnfResult), "result");

            /// <summary>
            /// A map of <see cref="BnfExpression"/>s and their linq equivalent.
            /// </summary>
            private Dictionary<BnfExpression, Expression<Func<bool>>> MemoizedResults = new Dictionary<BnfExpression, Expression<Func<bool>>>();

            /// <summary>
            /// A list of <see cref="BnfExpression"/>s that are being implicitly called by the current expression.
            /// This list is used to avoid cases where an expression leads to trouble by calling itself.
            /// </summary>
            private List<BnfExpression> ExpressionStack = new List<BnfExpression>();

            #endregion

            #region Constructors

            public BnfExpressionCompiler(BnfLibrary library)
            {
                Library = library;
            }

            #endregion

            #region Properties

            public ParameterExpression ReaderParameter { [System.Diagnostics.DebuggerStepThrough] get { return _ReaderParameter; } }

            public ParameterExpression ResultParameter { [System.Diagnostics.DebuggerStepThrough] get { return _ResultParameter; } }

            #endregion

            /// <summary>
            /// Gets a <see cref="Expression"/> that represents the specified <see cref="BnfExpression"/>.
            /// </summary>
            /// <param name="expression">The expression to be visited.</param>
            /// <returns>A <see cref="Expression"/> that corresponds to the specified <see cref="BnfExpression"/>.</returns>
            public Expression<Func<bool>> GetLinqExpression(BnfExpression expression)
            {
                return Visit(expression);
            }

            /// <summary>
            /// Compiles a <see cref="BnfExpression"/> into a function that can be invoked to parse an input.
            /// </summary>
            /// <param name="expression">The expression to be compiled.</param>
            public Expression<BnfCompiledFunction> CompilePublicFunction(BnfExpression expression)
            {
                if (expression == null)
                    throw new ArgumentNullException("expression");

                // The result variable is declared in the outer block. Because every nested lambda
                // refers to the same ParameterExpression, all captures made by sub-rules go into
                // this freshly created BnfResult. Success is set from the whole rule and the
                // filled result is returned.
                return Expression.Lambda<BnfCompiledFunction>(
                    Expression.Block( // parameters and body
                        new[] { ResultParameter },
                        Expression.Assign(ResultParameter, Expression.New(typeof(BnfResult))),
                        Expression.Assign(
                            Expression.Property(ResultParameter, "Success"),
                            Expression.Invoke(base.Visit(expression))
                        ),
                        ResultParameter
                    ),
                    ReaderParameter
                );
            }

            /// <summary>
            /// Compiles a <see cref="BnfExpression"/> into a function that can be invoked to parse an input.
            /// </summary>
            /// <param name="expression">The expression to be compiled.</param>
            public Expression<BnfLibraryFunction> CompileLibraryFunction(BnfExpression expression)
            {
                if (expression == null)
                    throw new ArgumentNullException("expression");

                // Unlike the public form, this writes captures and Success into the result passed
                // in by the caller, so a library rule extends the capture list of the scope that
                // invoked it.
                return Expression.Lambda<BnfLibraryFunction>(
                    Expression.Block( // parameters and body
                        Expression.Assign(
                            Expression.Property(ResultParameter, "Success"),
                            Expression.Invoke(base.Visit(expression))
                        )
                    ),
                    ReaderParameter, ResultParameter
                );
            }

            /// <summary>
            /// Executes the specified expression.
            /// </summary>
            /// <param name="expression">The expression to be visited.</param>
            /// <returns>The return value of the expression.</returns>
            public override Expression<Func<bool>> Visit(BnfExpression expression)
            {
                Expression<Func<bool>> linqExpression;

                // look for a memoized result and return that if possible
                if (!MemoizedResults.TryGetValue(expression, out linqExpression))
                {
                    // make sure we aren't attempting recursion that has not been marked (for loops are handled elsewhere)
                    if (ExpressionStack.Contains(expression))
                        throw new InvalidOperationException("Expression was not marked for dispatch, but was called recursively anyway: " + expression.ToString());

                    // keep track of the call stack
                    ExpressionStack.Add(expression);

                    // The finally block pops the node even when compilation throws, so a failed
                    // visit does not leave later visits reporting false recursion.
                    try
                    {
                        // visit the expression
                        MemoizedResults[expression] = linqExpression = base.Visit(expression);
                    }
                    finally
                    {
                        // pop the expression from the call stack
                        ExpressionStack.Remove(expression);
                    }
                }

                return linqExpression;
            }

            /// <summary>
            /// Visits a <see cref="BnfSequenceExpression"/> and returns the compiled version.
            /// </summary>
            /// <param name="sequenceExpression">The <see cref="BnfSequenceExpression"/> to visit.</param>
            /// <returns>The compiled version of the <see cref="BnfSequenceExpression"/>.</returns>
            protected override Expression<Func<bool>> VisitSequence(BnfSequenceExpression sequenceExpression)
            {
                // compile all the individual sub-expressions
                var linqInnerExpressions = sequenceExpression.Expressions.Select(e => Visit(e)).ToArray();

                // certain special cases should be handled without regard for sub-expressions
                // these cases are effecively short-circuits that are slightly more efficient to implement than their more general cases

                if (sequenceExpression.Expressions.Count == 0)
                {
                    // sequence of zero items succeeds automatically
                    return Expression.Lambda<Func<bool>>(Expression.Constant(true));
                }

                if (sequenceExpression.Expressions.Count == 1)
                {
                    // just pass the through
                    return linqInnerExpressions[0];
                }

                // our base cases divide into the following operator types:
                // Then: all sub-expressions are evaluated until one fails; captures are preserved and the position is restored on failure
                // OneOf: sub-expressions are evaluated until one succeeds
                // LongestOneOf: all sub-expressions are evaluated, but only the result of the longest match is returned; ties break to the first match
                // OneOrMoreOf: sub-expressions are evaluated in any order until no further sub-expression matches
                // AllOf: same as OneOrMoreOf, except that all sub-expressions that supply captures must succeed

                switch (sequenceExpression.SequenceOperator)
                {
                    case BnfSequenceOperator.Then:
                        return VisitThenSequence(sequenceExpression);

                    case BnfSequenceOperator.OneOf:
                        return VisitOneOfSequence(sequenceExpression);

                    case BnfSequenceOperator.LongestOneOf:
                        return VisitLongestOneOfSequence(sequenceExpression);

                    case BnfSequenceOperator.OneOrMoreOf:
                    case BnfSequenceOperator.AllOf:
                        return VisitUnorderedSequence(sequenceExpression);

                    default:
                        throw new NotSupportedException(sequenceExpression.SequenceOperator.ToString());
                }
            }

            #region VisitSequence Cases

            /// <summary>
            /// Generates an expression that saves the current position and captures into the specified variables.
            /// </summary>
            /// <param name="reset">A <see cref="ParameterExpression"/> that is used to store the current position.</param>
            /// <param name="captureCount">A <see cref="ParameterExpression"/> that is used to store the current capture count.</param>
            /// <returns></returns>
            private Expression SavePositionAndCaptureCount(ParameterExpression reset, ParameterExpression captureCount)
            {
                // The saved pair marks a rollback point. Position and capture count must be
                // restored together, or captures would remain for input that has been un-read.
                return Expression.Block(
                    Expression.Assign(reset, Expression.Property(ReaderParameter, "Position")),
                    Expression.Assign(captureCount, Expression.Call(ResultParameter, "GetCaptureCount", Type.EmptyTypes))
                );
            }
            
            /// <summary>
            /// Generates an expression that restores the current position and captures from the specified variables and then returns the specified return value.
            /// </summary>
            /// <param name="reset">A <see cref="ParameterExpression"/> that is used to store the current position.</param>
            /// <param name="captureCount">A <see cref="ParameterExpression"/> that is used to store the current capture count.</param>
            /// <param name="returnValue">An <see cref="Expression"/> that is the result of the block.</param>
            /// <returns></returns>
            private Expression RestorePositionAndCaptureCountAndReturn(ParameterExpression reset, ParameterExpression captureCount, Expression returnValue)
            {
                return Expression.Block(
                    Expression.Assign(Expression.Property(ReaderParameter, "Position"), reset),
                    Expression.Call(ResultParameter, "SetCaptureCount", Type.EmptyTypes, captureCount),
                    returnValue
                );
            }


            /// <summary>
            /// Generates an expression that evaluates all sub-expressions in order until one fails. Captures are preserved and the position is restored on failure.
            /// </summary>
            /// <param name="sequenceExpression">The sequence expression.</param>
            private Expression<Func<bool>> VisitThenSequence(BnfSequenceExpression sequenceExpression)
            {
                var resetVariable = Expression.Variable(typeof(int), "reset");
                var captureCountVariable = Expression.Variable(typeof(int), "captureCount");

                // AndAlso stops at the first failing element. Position and capture count go back
                // to their values at entry, so a partly matched sequence leaves nothing behind.
                return Expression.Lambda<Func<bool>>(
                    Expression.Block( // parameters and body
                        new[] { resetVariable, captureCountVariable },
                        SavePositionAndCaptureCount(resetVariable, captureCountVariable),
                        Expression.Condition(
                            sequenceExpression.Expressions.Select(e => (Expression)Expression.Invoke(
                                Visit(e)
                            )).Aggregate(Expression.AndAlso), // check
                            Expression.Constant(true),
                            RestorePositionAndCaptureCountAndReturn(resetVariable, captureCountVariable, Expression.Constant(false))
                        )
                    )
                );
            }

            /// <summary>
            /// Generates an expression that evaluates all sub-expressions in order until one is successful.
            /// </summary>
            /// <param name="sequenceExpression">The sequence expression.</param>
            private Expression<Func<bool>> VisitOneOfSequence(BnfSequenceExpression sequenceExpression)
            {
                // generate the standard return expression
                return Expression.Lambda<Func<bool>>(
                    Expression.Condition(
                        sequenceExpression.Expressions.Select(e => (Expression)Expression.Invoke(
                            Visit(e)
                        )).Aggregate(Expression.OrElse), // check
                        Expression.Constant(true),
                        Expression.Constant(false)
                    )
                );
            }

            /// <summary>
            /// Generates an expression that evaluates all sub-expressions. The longest match is returned. Ties break to the first match.
            /// </summary>
            /// <param name="sequenceExpression">The sequence expression.</param>
            private Expression<Func<bool>> VisitLongestOneOfSequence(BnfSequenceExpression sequenceExpression)
            {
                // variables used by the generated code
                // resetVariable is used to store the current reader position at the start of the sequence
                // captureCountVariable is used to store the current number of captures obtained at the start of the sequence
                // mostCapturesVariable is used to store the most captures obtained by one of the children
                // mostCapturesPositionVariable is used to store the position after the most capture-intensive child rule

                var resetVariable = Expression.Variable(typeof(int), "reset");
                // The winner is chosen by how many captures an alternative adds, not by how far it
                // advances the reader. For example, if the first alternative adds 2 captures and
                // the third adds 3, the third wins. A later alternative replaces the current best
                // only when it adds strictly more captures, so ties keep the earlier one.
                var captureCountVariable = Expression.Variable(typeof(int), "captureCount");
                var mostCapturesVariable = Expression.Variable(typeof(int), "mostCaptures");
                var mostCapturesPositionVariable = Expression.Variable(typeof(int), "mostCapturesPosition");
                // This is declared per matching branch, in the inner block. It holds how many
                // captures the alternative just tried added beyond captureCount.
                var newCapturesVariable = Expression.Variable(typeof(int), "newCaptures");
                var returnTarget = Expression.Label(typeof(bool));

                // Invariant between alternatives: the captures of the current best sit directly
                // after the original count. captureCount is advanced past them, so each new
                // alternative's captures follow at the end. If an alternative does not beat the
                // best, its captures are trimmed back with SetCaptureCount. If it does, the older
                // best range is removed with RemoveCaptureRange and captureCount moves to the end
                // of the new one.
                return Expression.Lambda<Func<bool>>(
                    Expression.Block( // parameters and body
                        new[] { resetVariable, captureCountVariable, mostCapturesVariable, mostCapturesPositionVariable },
                        SavePositionAndCaptureCount(resetVariable, captureCountVariable),
                        Expression.Assign(mostCapturesVariable, Expression.Constant(0)),
                        Expression.Assign(mostCapturesPositionVariable, Expression.Constant(0)),

                        Expression.Block( // logic that generates the test for each sub-expression
                            sequenceExpression.Expressions.Select((e, i) => Expression.Block(
                                Expression.IfThen(
                                    Expression.Invoke( // test
                                        Visit(e)
                                    ),
                                    Expression.Block( // code to apply if the rule matches
                                        new[] { newCapturesVariable },

                                        // compute captures resulting from the rule
                                        Expression.Assign(
                                            newCapturesVariable,
                                            Expression.Subtract(
                                                Expression.Call(ResultParameter, "GetCaptureCount", Type.EmptyTypes),
                                                captureCountVariable
                                            )
                                        ),

                                        // remove old captures, if any, and put in new ones
                                        Expression.IfThenElse(
                                            Expression.GreaterThan(newCapturesVariable, mostCapturesVariable), // test
                                            (i == (sequenceExpression.Expressions.Count - 1)) ? // if
                                                (Expression)Expression.Block( // if last element is most captures, fast path
                                                    Expression.Call(
                                                        ResultParameter,
                                                        "RemoveCaptureRange",
                                                        Type.EmptyTypes,
                                                        Expression.Subtract(captureCountVariable, mostCapturesVariable),
                                                        mostCapturesVariable
                                                    ),
                                                    Expression.Return(returnTarget, Expression.Constant(true))
                                                ) :
                                                ((i == 0) ? // if first element is most captures, there are no older captures to remove
                                                    (Expression)Expression.Block(
                                                        Expression.AddAssign(captureCountVariable, newCapturesVariable),
                                                        Expression.Assign(mostCapturesVariable, newCapturesVariable),
                                                        Expression.Assign(
                                                            mostCapturesPositionVariable,
                                                            Expression.Property(ReaderParameter, "Position")
                                                        )
                                                    ) : // else, slow path
                                                    Expression.Block(
                                                        Expression.Call(
                                                            ResultParameter,
                                                            "RemoveCaptureRange",
                                                            Type.EmptyTypes,
                                                            Expression.Subtract(captureCountVariable, mostCapturesVariable),
                                                            mostCapturesVariable
                                                        ),
                                                        Expression.AddAssign(
                                                            captureCountVariable,
                                                            Expression.Subtract(
                                                                newCapturesVariable,
                                                                mostCapturesVariable
                                                            )
                                                        ),
                                                        Expression.Assign(mostCapturesVariable, newCapturesVariable),
                                                        Expression.Assign(
                                                            mostCapturesPositionVariable,
                                                            Expression.Property(ReaderParameter, "Position")
                                                        )
                                                    )
                                                ),
                                            Expression.Call( // else, remove the temporary captures
                                                ResultParameter,
                                                "SetCaptureCount",
                                                Type.EmptyTypes,
                                                captureCountVariable
                                            )
                                        )
                                    )
                                ),

                                i == (sequenceExpression.Expressions.Count - 1) ?
                                    (Expression)Expression.Empty() :
                                    Expression.Assign(
                                        Expression.Property(
                                            ReaderParameter,
                                            "Position"
                                        ),
                                        resetVariable
                                    )
                            )
                        )),

                        Expression.IfThenElse(
                            Expression.GreaterThan(mostCapturesVariable, Expression.Constant(0)), // test
                            Expression.Block( // if
                                Expression.Assign(
                                    Expression.Property(
                                        ReaderParameter,
                                        "Position"
                                    ),
                                    mostCapturesPositionVariable
                                ),
                                Expression.Return(returnTarget, Expression.Constant(true))
                            ),
                            Expression.Block( // else
                                Expression.Assign(
                                    Expression.Property(
                                        ReaderParameter,
                                        "Position"
                                    ),
                                    resetVariable
                                ),
                                Expression.Return(returnTarget, Expression.Constant(false))
                            )),
                        Expression.Label(returnTarget, Expression.Constant(false))
                    )
                );
            }

            /// <summary>
            /// Generates an expression that evaluates all sub-expressions in any order until none of the remaining ones matches. For AllOf sequences, the position and captures are restored on failure.
            /// </summary>
            /// <param name="sequenceExpression">The sequence expression.</param>
            private Expression<Func<bool>> VisitUnorderedSequence(BnfSequenceExpression sequenceExpression)
            {
                // variables used by the generated code
                // resetVariable is used to store the current reader position at the start of the sequence (if sequence is AllOf)
                // captureCountVariable is used to store the current number of captures obtained at the start of the sequence
                // maskVariable stores the bitmask that indicates which sub-expressions are matched before each iteration of the loop        
                // newMaskVariable stores the bitmask that indicates which sub-expressions are matched after each iteration of the loop

                var resetPositionVariable = Expression.Variable(typeof(int), "resetPosition");
                // Each sub-expression owns bit (1 << i) of the mask. Because shift counts on an
                // int use only the low five bits, the bits are distinct only for up to 32
                // sub-expressions.
                var resetCaptureCountVariable = Expression.Variable(typeof(int), "resetCaptureCount");
                // mask holds the elements matched before the current pass and newMask holds those
                // matched so far. A pass that adds no bit ends the loop, so each element is
                // matched at most once. The loop runs at most one pass per element plus one.
                var maskVariable = Expression.Variable(typeof(int), "mask");
                var newMaskVariable = Expression.Variable(typeof(int), "newMask");
                // Optional elements count as matched only when they add captures. This holds the
                // capture count after the last accepted match so each optional call can be
                // measured. It is declared and set only when some element is optional, and only
                // the code emitted in that case reads it.
                var captureCountVariable = Expression.Variable(typeof(int), "captureCount");
                var breakLabel = Expression.Label();

                // determine if the sequence has at least one element that does not require capture
                bool anyOptionalElements = sequenceExpression.Expressions.Any(e => Library.Analysis.GetAnalysis(e).MinCaptures == 0);

                // determine if the sequence is an AllOf sequence
                bool allOfSequence = sequenceExpression.SequenceOperator == BnfSequenceOperator.AllOf;

                // compute the mask of the elements that must supply captures
                int allRequiredElementsMask = sequenceExpression.Expressions
                    .Select((e, i) => Library.Analysis.GetAnalysis(e).MinCaptures > 0 ? (1 << i) : 0)
                    .Aggregate((a, b) => a | b);

                // assemble array of local variables
                var localParameters = (new ParameterExpression[] { 
                    allOfSequence ? resetPositionVariable : null,
                    allOfSequence ? resetCaptureCountVariable : null,
                    anyOptionalElements ? captureCountVariable : null,
                    maskVariable, 
                    newMaskVariable
                }).Where(pe => pe != null);

                // assemble array of operations to execute, starting with expressions that set up local variables
                var operations = new Expression[]
                {
                    allOfSequence ? // if the sequence is all-or-nothing (all of type AllOf), store the current reader position to allow for reset later
                        SavePositionAndCaptureCount(resetPositionVariable, resetCaptureCountVariable) :
                        Expression.Empty(),

                    anyOptionalElements ? // only store capture count if sequence has optional elements
                        (Expression)Expression.Assign(captureCountVariable, Expression.Call(ResultParameter, "GetCaptureCount", Type.EmptyTypes)) :
                        Expression.Empty(),

                    // zero-out the mask variables
                    Expression.Assign(maskVariable, Expression.Constant(0)),
                    Expression.Assign(newMaskVariable, Expression.Constant(0)),

                    // expression enclosing the inner loop body
                    Expression.Loop(
                        // body of the inner loop body, including the block inits for inner and outer loop
                        Expression.Block(

                            // per-sub-expression logic that is executed even when sub-expression is already matched and will be skipped
                            Expression.Block(
                                sequenceExpression.Expressions.Select((e, i) =>

                                    // if subexpression is optional ...
                                    Library.Analysis.GetAnalysis(e).MinCaptures == 0 ?

                                    // ... execute optional logic: if not already matched and no captures in buffer, execute until match 
                                    Expression.IfThen(
                                        Expression.AndAlso( // condition to execute optional logic
                                            Expression.AndAlso( // expression is not yet a part of the mask and there's no captures in the buffer
                                                Expression.Equal( // not already a part of the mask
                                                    Expression.And(maskVariable, Expression.Constant(1 << i)),
                                                    Expression.Constant(0)
                                                ),
                                                Expression.Invoke( // call rule ...
                                                    Visit(e)
                                                )
                                            ), 
                                            Expression.GreaterThan( // ... results in a non-zero capture count
                                                Expression.Subtract(
                                                    Expression.Call(ResultParameter, "GetCaptureCount", Type.EmptyTypes),
                                                    captureCountVariable
                                                ),
                                                Expression.Constant(0)
                                            )
                                        ),
                                        Expression.Block( // optional logic, applied when condition is true
                                            Expression.OrAssign(newMaskVariable, Expression.Constant(1 << i)), // add index to new mask
                                            Expression.Assign(captureCountVariable, Expression.Call(ResultParameter, "GetCaptureCount", Type.EmptyTypes)) // add captures to the count
                                        )
                                    ) :

                                    // else, for sub-expressions that must supply captures ...
                                    Expression.IfThen(
                                        Expression.AndAlso( // test to decide whether or not the expression should be evaluated
                                            Expression.Equal( // executed when the subexpression is not a part of the mask
                                                Expression.And(maskVariable, Expression.Constant(1 << i)),
                                                Expression.Constant(0)
                                            ),

                                            Expression.Invoke( // contains the test to be applied
                                                Visit(e)
                                            )
                                        ),
                                        Expression.Block( // contains the logic that is executed after the comparison if successful
                                            Expression.OrAssign( // add the current sequence index to the new mask
                                                newMaskVariable,
                                                Expression.Constant(1 << i)
                                            ),
                                            anyOptionalElements ?
                                                (Expression)Expression.Assign( // set the capture count
                                                    captureCountVariable,
                                                    Expression.Call(ResultParameter, "GetCaptureCount", Type.EmptyTypes)
                                                ) :
                                                Expression.Empty()
                                        )
                                    )
                                )),
                            Expression.IfThen( // if mask and new mask are equal, the loop will end next time, break now instead
                                Expression.Equal(maskVariable, newMaskVariable),
                                Expression.Break(breakLabel)
                            ),
                            Expression.Assign( // new mask becomes prev mask
                                maskVariable,
                                newMaskVariable
                            )
                        ),
                        breakLabel
                    ),

                    (allOfSequence && allRequiredElementsMask != 0) ?
                        (Expression)Expression.Condition(
                            Expression.NotEqual(
                                Expression.And(maskVariable, Expression.Constant(allRequiredElementsMask)),
                                Expression.Constant(allRequiredElementsMask)
                            ),
                            RestorePositionAndCaptureCountAndReturn(resetPositionVariable, resetCaptureCountVariable, Expression.Constant(false)),
                            Expression.NotEqual(maskVariable, Expression.Constant(0))
                        ) :
                        Expression.NotEqual(maskVariable, Expression.Constant(0))
                };

                // return the assembled expression
                return Expression.Lambda<Func<bool>>
                (
                    // create a code block (parameters, populate locals, run tests)
                    Expression.Block(
                        localParameters,
                        operations
                    )
                );
            }

            #endregion

            protected override Expression<Func<bool>> VisitRepeat(BnfRepeatExpression repeatExpression)
            {
                Expression<Func<bool>> linqExpression = Visit(repeatExpression.Expression);

                // An optional element (min 0, max 1) succeeds whether or not the inner match does.
                // It also needs no restore, because a failed inner match is expected to undo
                // itself.
                if (repeatExpression.Minimum == 0 && repeatExpression.Maximum == 1)
                {
                    // no need for loop logic, just always return true!
                    return Expression.Lambda<Func<bool>>(
                        Expression.Block(
                            Expression.Invoke(linqExpression), Expression.Constant(true)
                        )
                    );
                }

                var countVariable = Expression.Variable(typeof(int), "countVariable");
                var breakLabel = Expression.Label();

                // With a minimum of 0 the repeat cannot fail, so nothing is saved or restored. The
                // count test comes before Invoke, so no extra match is attempted once Maximum is
                // reached.
                if (repeatExpression.Minimum == 0)
                {
                    // count only
                    return Expression.Lambda<Func<bool>>(
                        Expression.Block( // parameters and outer block
                        new[] { countVariable }, // generate countVariable
                            Expression.Assign(countVariable, Expression.Constant(0)),
                            Expression.Loop(
                                Expression.Block( // inner block and body
                                    // iterator in a condition, break loop if match fails
                                    Expression.IfThenElse(
                                        Expression.AndAlso(
                                            Expression.LessThan(
                                                countVariable,
                                                Expression.Constant(repeatExpression.Maximum)
                                            ),
                                            Expression.Invoke(linqExpression)
                                        ),
                                        Expression.PostIncrementAssign(countVariable),
                                        Expression.Break(breakLabel)
                                    )),
                                breakLabel
                            ),
                        Expression.Constant(true)
                    ));
                }
                else
                {
                    // capture logic
                    var resetVariable = Expression.Variable(typeof(int), "reset");
                    var captureCountVariable = Expression.Variable(typeof(int), "captureCount");
                    // The count is checked against Maximum only after a successful match, so the
                    // loop stops exactly at Maximum. For example, with Minimum 2 and Maximum 3,
                    // one match rolls everything back and returns false, while three matches stop
                    // and succeed.
                    return Expression.Lambda<Func<bool>>(
                        Expression.Block( // parameters and outer block
                            new[] { resetVariable, captureCountVariable, countVariable }, // generate countVariable
                            SavePositionAndCaptureCount(resetVariable, captureCountVariable),
                            Expression.Assign(countVariable, Expression.Constant(0)),
                            Expression.Loop(
                                Expression.Block( // inner block and body
                                    // immediately break loop if match fails
                                    Expression.IfThen(
                                        Expression.Not(Expression.Invoke(linqExpression)),
                                        Expression.Break(breakLabel)
                                    ),
                                    Expression.PostIncrementAssign(countVariable),
                                    Expression.IfThen(
                                        Expression.GreaterThanOrEqual(
                                            countVariable,
                                            Expression.Constant(repeatExpression.Maximum)
                                        ),
                                        Expression.Break(breakLabel)
                                    )
                                ),
                                breakLabel
                            ),
                            Expression.Condition(
                                Expression.LessThan(
                                    countVariable,
                                    Expression.Constant(repeatExpression.Minimum)
                                ),
                                RestorePositionAndCaptureCountAndReturn(resetVariable, captureCountVariable, Expression.Constant(false)),
                                Expression.Constant(true)
                        ))
                    );
                }
            }

            #region Character Match And Capture

            /// <summary>
            /// Generates an expression that compares the value of the specified token with <c>null</c> corresponding to the lookahead rule, and returns whether the result is true or false.
            /// </summary>
            /// <param name="lookAheadExpression"></param>
            /// <param name="tokenPeekExpression"></param>
            /// <returns></returns>
            private Expression<Func<bool>> CreateExpressionForLookAheadRule(BnfLookAheadExpression lookAheadExpression, Expression tokenPeekExpression)
            {
                // Peek yields a null Value when the token is absent. A Not lookahead therefore
                // succeeds on null and a Peek lookahead on non-null.
                var op = lookAheadExpression.LookAheadOperator == BnfLookAheadOperator.Not ? (Func<Expression, Expression, BinaryExpression>)Expression.Equal : Expression.NotEqual;

                return Expression.Lambda<Func<bool>>(
                    op(
                        Expression.Property(tokenPeekExpression, "Value"), // left-hand expression, captured token value or null
                        Expression.Constant(null, typeof(string)) // right-hand expression, null literal
                    )
                );
            }

            /// <summary>
            /// Generates an expression that evaluates the sub-expression but does not advance the input.
            /// </summary>
            /// <param name="lookAheadExpression"></param>
            protected override Expression<Func<bool>> VisitLookAhead(BnfLookAheadExpression lookAheadExpression)
            {
                Expression<Func<bool>> linqExpression = Visit(lookAheadExpression.Expression);

                if (lookAheadExpression.Expression is BnfLiteralExpression)
                {
                    return CreateExpressionForLookAheadRule(lookAheadExpression,
                        Expression.Call(ReaderParameter, typeof(TokenReader).GetMethod("Peek", new Type[] { typeof(string) }), new[] {
                            Expression.Constant((lookAheadExpression.Expression as BnfLiteralExpression).Literal)
                        })
                    );
                }

                BnfRuleExpression ruleExpr = lookAheadExpression.Expression as BnfRuleExpression;
                // An all-uppercase rule name stands for a token class rather than a grammar rule.
                // It is peeked directly instead of being run and rolled back.
                if (ruleExpr != null && ruleExpr.RuleName.ToUpperInvariant() == ruleExpr.RuleName)
                {
                    // complementary rule logic
                    if (ruleExpr.RuleName == "ANY")
                    {
                        return CreateExpressionForLookAheadRule(lookAheadExpression,
                            Expression.Call(ReaderParameter, typeof(TokenReader).GetMethod("PeekMinor", Type.EmptyTypes))
                        );
                    }

                    if (ruleExpr.RuleName == "WHITESPACE" || ruleExpr.RuleName == "COMMENT")
                    {
                        // This comparison is reversed from the peek test above. Not succeeds when
                        // the next minor token's class name differs from the rule name, and Peek
                        // succeeds when it is the same.
                        var op = lookAheadExpression.LookAheadOperator == BnfLookAheadOperator.Not ? (Func<Expression, Expression, BinaryExpression>)Expression.NotEqual : Expression.Equal;

                        return Expression.Lambda<Func<bool>>(
                            op(
                                Expression.Property(Expression.Property(Expression.Call(ReaderParameter, typeof(TokenReader).GetMethod("PeekMinor", Type.EmptyTypes)), "Class"), "Name"),
                                Expression.Constant(ruleExpr.RuleName)
                            )
                        );
                    }

                    // reference a primitive token
                    return CreateExpressionForLookAheadRule(lookAheadExpression, Expression.Call(ReaderParameter, typeof(TokenReader).GetMethod("Peek", new Type[] { typeof(TokenClass) }), new[] {
                        Expression.New(typeof(TokenClass).GetConstructor(new[] { typeof(string) }), Expression.Constant(ruleExpr.RuleName))
                    }));
                }
                
                // generic logic
                var resetVariable = Expression.Variable(typeof(int), "reset");

                // optimize the case where the expression captures an equal number of items on all paths
                var analysis = Library.Analysis.GetAnalysis(lookAheadExpression.Expression);
                // When the sub-expression always adds the same number of captures, success can be
                // undone by trimming that fixed count, so no starting count is stored. Failure
                // emits no reset; it relies on the sub-expression restoring itself.
                if (analysis.MinCaptures == analysis.MaxCaptures)
                {
                    // equal number of captures, just store the position and do not initialize capture count
                    return Expression.Lambda<Func<bool>>(
                        Expression.Block( // parameters and body
                            new[] { resetVariable },
                            Expression.Assign(resetVariable, Expression.Property(ReaderParameter, "Position")),
                            Expression.Condition(
                                Expression.Invoke(linqExpression),

                                // match succeeded. reset the reader position and remove captures
                                Expression.Block(
                                    Expression.Assign(Expression.Property(ReaderParameter, "Position"), resetVariable),
                                    Expression.Call(ResultParameter, "SetCaptureCount", Type.EmptyTypes,
                                        Expression.Subtract(Expression.Call(ResultParameter, "GetCaptureCount", Type.EmptyTypes), Expression.Constant(analysis.MinCaptures))
                                    ),
                                    Expression.Constant(lookAheadExpression.LookAheadOperator == BnfLookAheadOperator.Peek)
                                ),
                                Expression.Constant(lookAheadExpression.LookAheadOperator == BnfLookAheadOperator.Not))
                        ));
                }

                var captureCountVariable = Expression.Variable(typeof(int), "captureCount");
                var successVariable = Expression.Variable(typeof(bool), "success");

                // Here the number of captures varies, so both position and count are saved. They
                // are restored whatever the outcome, and only the boolean survives, inverted for
                // Not.
                return Expression.Lambda<Func<bool>>(
                    Expression.Block( // parameters and body
                        new[] { resetVariable, captureCountVariable, successVariable },
                        SavePositionAndCaptureCount(resetVariable, captureCountVariable),
                        Expression.Assign(successVariable, Expression.Invoke(linqExpression)),
                        RestorePositionAndCaptureCountAndReturn(resetVariable, captureCountVariable, 
                            lookAheadExpression.LookAheadOperator == BnfLookAheadOperator.Not ?
                                (Expression)Expression.Not(successVariable) : 
                                (Expression)successVariable
                        )
                    )
                );
            }

            /// <summary>
            /// Generates an expression that evaluates the sub-expression. On match, the name is added as a prefix to the newly added captures.
            /// </summary>
            /// <param name="nameExpression"></param>
            protected override Expression<Func<bool>> VisitName(BnfNameExpression nameExpression)
            {
                Expression<Func<bool>> linqExpression = Visit(nameExpression.Expression);

                BnfExpressionAnalysis analysis = Library.Analysis.GetAnalysis(nameExpression);
                // With a fixed capture count the prefix length is a compile-time constant, and a
                // rule that never captures needs no prefixing at all.
                if (analysis.MinCaptures == analysis.MaxCaptures)
                {
                    if (analysis.MinCaptures == 0)
                    {
                        // do not prefix
                        return Expression.Lambda<Func<bool>>(
                            Expression.Invoke(linqExpression)
                        );
                    }
                    
                    return Expression.Lambda<Func<bool>>(
                        Expression.Condition(
                            Expression.Invoke(linqExpression),
                            Expression.Block(
                                Expression.Call(
                                    ResultParameter,
                                    "PrefixCaptures",
                                    Type.EmptyTypes,
                                    Expression.Constant(nameExpression.Name + ":"),
                                    Expression.Constant(analysis.MaxCaptures)
                                ),
                                Expression.Constant(true)
                            ),
                            Expression.Constant(false)
                    ));
                }

                // Here the number of added captures varies, so it is measured at run time. For
                // example, with 4 captures before and 7 after, the last 3 get the "Name:" prefix.
                // When nothing was added, PrefixCaptures is not called.
                var captureCountVariable = Expression.Variable(typeof(int), "captureCount");
                var addedCapturesVariable = Expression.Variable(typeof(int), "addedCaptures");

                return Expression.Lambda<Func<bool>>(
                    Expression.Block( // parameters and body
                        new[] { captureCountVariable, addedCapturesVariable },
                        Expression.Block(
                            Expression.Assign(captureCountVariable, Expression.Call(ResultParameter, "GetCaptureCount", Type.EmptyTypes)),
                            Expression.Condition(
                                Expression.Invoke(linqExpression),
                                Expression.Block(
                                    Expression.Assign(addedCapturesVariable, 
                                        Expression.Subtract(
                                            Expression.Call(ResultParameter, "GetCaptureCount", Type.EmptyTypes), 
                                            captureCountVariable
                                        )
                                    ),
                                    Expression.IfThen(
                                        Expression.GreaterThan(
                                            addedCapturesVariable, 
                                            Expression.Constant(0)
                                        ),
                                        Expression.Call(
                                            ResultParameter, 
                                            "PrefixCaptures", 
                                            Type.EmptyTypes,
                                            Expression.Constant(nameExpression.Name + ":"), 
                                            addedCapturesVariable
                                        )
                                    ),
                                    Expression.Constant(true)
                                ),
                                Expression.Constant(false)
                        ))
                    )
                );
            }

            /// <summary>
            /// Reads a named terminal token.
            /// </summary>
            /// <param name="literalExpression"></param>
            protected override Expression<Func<bool>> VisitLiteral(BnfLiteralExpression literalExpression)
            {
                return CreateExpressionForReadRule(
                    Expression.Call(ReaderParameter, typeof(TokenReader).GetMethod("Read", new Type[] { typeof(string) }), new[] {
                        Expression.Constant(literalExpression.Literal)
                    }),
                    Expression.Constant(literalExpression.Literal)
                );
            }

            /// <summary>
            /// Parses the specified rule.
            /// </summary>
            /// <param name="ruleExpression">The rule to be parsed.</param>
            protected override Expression<Func<bool>> VisitRule(BnfRuleExpression ruleExpression)
            {
                // if the rule is "ANY", read any primitive token
                if (ruleExpression.RuleName == "ANY")
                {
                    // ANY and WHITESPACE/COMMENT are tested before the all-caps rule, so these
                    // names read minor tokens instead of being treated as token classes.
                    return CreateExpressionForReadRule(
                        Expression.Call(ReaderParameter, typeof(TokenReader).GetMethod("ReadMinor", Type.EmptyTypes)),
                        Expression.Property(Expression.Property(ReaderParameter, "Current"), "Value")
                    );
                }

                // if the rule is "WHITESPACE" or "COMMENT", read a complementary token
                if (ruleExpression.RuleName == "WHITESPACE" || ruleExpression.RuleName == "COMMENT")
                {
                    return CreateExpressionForReadRule(
                        Expression.Call(ReaderParameter, typeof(TokenReader).GetMethod("ReadMinor", new Type[] { typeof(TokenClass) }), new[] {
                            Expression.New(typeof(TokenClass).GetConstructor(new[] { typeof(string) }), Expression.Constant(ruleExpression.RuleName))
                        }),
                        Expression.Property(Expression.Property(ReaderParameter, "Current"), "Value")
                    );
                }

                // if the rule is in all caps format, convert to a tokenclass qualified rule, otherwise, use the base rule
                if (ruleExpression.RuleName == ruleExpression.RuleName.ToUpperInvariant())
                {
                    // use a qualified rule instead
                    return CreateExpressionForReadRule(
                        Expression.Call(ReaderParameter, typeof(TokenReader).GetMethod("Read", new Type[] { typeof(TokenClass) }), new[] {
                            Expression.New(typeof(TokenClass).GetConstructor(new[] { typeof(string) }), Expression.Constant(ruleExpression.RuleName))
                        }),
                        Expression.Property(Expression.Property(ReaderParameter, "Current"), "Value")
                    );
                }

                // resolve the rule
                if (Library == null) // should never happen
                    throw new Exception();

                BnfLibrary resolvedLibrary;
                // The rule may live in another library. It is compiled there with this compiler
                // passed along, so the memo table and recursion stack stay shared across
                // libraries.
                BnfRule resolvedRule = Library.ResolveRule(ruleExpression.RuleName, out resolvedLibrary);

                if (resolvedRule == null) // shouldn't happen if scope resolution turned it in as qualified name
                    throw new Exception();

                return resolvedLibrary.GetLinqExpression(resolvedRule, this);
            }

            /// <summary>
            /// Generates an expression that performs the specified read.
            /// </summary>
            private Expression<Func<bool>> CreateExpressionForReadRule(Expression readToken, Expression qualifiedName)
            {
                var returnTarget = Expression.Label(typeof(bool), "returnTarget");

                // A capture is added only when the read returns a token with a non-null Value. It
                // gets a null scope, the reader position after the read and a length of 1.
                // qualifiedName is evaluated after the read, so a Current-based name refers to the
                // token just read.
                return Expression.Lambda<Func<bool>>(
                    Expression.Block( // parameters and body
                        // if reading a token...
                        Expression.IfThen(
                            Expression.NotEqual(
                                Expression.Property(readToken, "Value"),
                                Expression.Constant(null, typeof(string)) // non-equal to null, which is what TokenReader returns when the result cannot be obtained
                            ),
                            // emit the capture to the active rule...
                            Expression.Block(
                                Expression.Call(
                                    ResultParameter,
                                    "AddCapture",
                                    Type.EmptyTypes,
                                    Expression.New(
                                        typeof(BnfCapture).GetConstructor(new[] { typeof(string), typeof(object), typeof(int), typeof(int) }),
                                        Expression.Constant(null, typeof(string)), // no scope, this is a terminal token
                                        qualifiedName, // token class and optionally, value
                                        Expression.Property(ReaderParameter, "Position"), // end position
                                        Expression.Constant(1) // captured 1 unit
                                    )
                                ),

                                // we know that the match was successful, return true!
                                Expression.Return(returnTarget, Expression.Constant(true))
                            )
                        ),

                        // if the token is null...
                        Expression.Label(returnTarget,
                            Expression.Constant(false) // match never succeeded, return false!
                        )
                    )
                );
            }

            #endregion

            protected override Expression<Func<bool>> VisitCustom(BnfCustomExpression customExpression)
            {
                // Only custom expressions that supply their own compilation through
                // IBnfCustomExpressionCompilation can be compiled. They receive this compiler as
                // context so they can reuse the shared reader and result parameters.
                if (customExpression is IBnfCustomExpressionCompilation)
                {
                    return (customExpression as IBnfCustomExpressionCompilation).GetLinqExpression(this);
                }
                else
                {
                    throw new NotSupportedException("Cannot compile expression.");
                }
            }
        }
    }
}
