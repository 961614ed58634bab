using System;
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Bnf {

	/// <summary>
	/// Stores information describing an expression.
	/// </summary>
	public struct BnfExpressionAnalysis {

		/// <summary>
		/// Minimum number of captures that occur near this expression.
		/// </summary>
		private int _MinCaptures;
		/// <summary>
		/// Zero when the struct is default-constructed, which is the placeholder returned for a
		/// rule reached again before its own analysis finished.
		/// </summary>
		public int MinCaptures { get { return _MinCaptures; } set { _MinCaptures = value; } }

		/// <summary>
		/// Maximum number of captures that occur near this expression.
		/// </summary>
		private int _MaxCaptures;
		/// <summary>
		/// int.MaxValue stands for an unbounded count; the sequence and repeat rules test for it
		/// explicitly so sums do not wrap around.
		/// </summary>
		public int MaxCaptures { get { return _MaxCaptures; } set { _MaxCaptures = value; } }

		/// <summary>
		/// Determines if the expression always matches.
		/// </summary>
		private enum Flags { NeverFails = 1, RecursiveRule = 2 }
		/// <summary>
		/// Both flags live in one field so the struct stays small; the setters below touch only
		/// their own bit.
		/// </summary>
		private Flags _Flags;
		public bool NeverFails {
			get { return (_Flags & Flags.NeverFails) != 0; }
			set { if (value) _Flags |= Flags.NeverFails; else _Flags &= ~Flags.NeverFails; }
		}
		public bool RecursiveRule {
			get { return (_Flags & Flags.RecursiveRule) != 0; }
			set { if (value) _Flags |= Flags.RecursiveRule; else _Flags &= ~Flags.RecursiveRule; }
		}

		public override string ToString () {
			return string.Format("MinCaptures={0}, MaxCaptures={1}, Flags={2}",MinCaptures,MaxCaptures,_Flags);
		}

	}

	/// <summary>
	/// Analyzes one or more BNF rule expressions and determines how
	/// many items they capture at minimum and maximum.
	/// </summary>
	public sealed class BnfAnalysis {

		/// <summary>
		/// Stateful visitor that computes the output.
		/// </summary>
		private sealed class ExpressionAnalysisVisitor : BnfExpressionVisitor<BnfExpressionAnalysis> {

			/// <summary>
			/// Resolves rules referenced in expressions.
			/// </summary>
			private readonly IBnfRuleResolver RuleResolver;

			/// <summary>
			/// Analyzed expressions.
			/// </summary>
			private Dictionary<BnfExpression,BnfExpressionAnalysis> AnalyzedExpressions = new Dictionary<BnfExpression,BnfExpressionAnalysis>();

			/// <summary>
			/// Rules being visited.
			/// </summary>
			private List<BnfRule> RuleStack = new List<BnfRule>();
			/// <summary>
			/// Rules reached recursively before any cached result existed; their first-pass
			/// analysis came from an empty placeholder.
			/// </summary>
			private HashSet<BnfRule> RecursiveRules = new HashSet<BnfRule>(); 

			/// <summary>
			/// Creates a new <see cref=".ctor"/>
			/// </summary>
			/// <param name="ruleResolver">Resolves rules referenced in sequences.</param>
			public ExpressionAnalysisVisitor (IBnfRuleResolver ruleResolver) {
				RuleResolver = ruleResolver;
			}

			/// <summary>
			/// Analyzes the expaession.
			/// </summary>
			public void Analyze (IEnumerable<BnfRule> rules) {
				foreach (var rule in rules) {
					RuleStack.Add(rule);
					Visit(rule.Expression);
					// Remove rather than pop: a rule listed twice is only taken out once per call,
					// so the stack stays balanced.
					RuleStack.Remove(rule);
				}
				// if there were recursive rules, then go back and
				// reanalyze expressions using the hints we did find
				// starting with the rules that were previously
				// abandoned due to being recursive.
				if (RecursiveRules.Any()) {
					// The second pass starts from an empty cache so first-pass results built on
					// placeholders are recomputed, except the recursive rules seeded below.
					var oldAnalyzedExpressions = this.AnalyzedExpressions;
					this.AnalyzedExpressions = new Dictionary<BnfExpression,BnfExpressionAnalysis>();
					foreach (var rule in RecursiveRules) {
						// Every recursive rule was visited in the first pass, so its expression is
						// always present in the old cache.
						var a = oldAnalyzedExpressions[rule.Expression];
						// Marking the seed as recursive makes Visit recompute it instead of
						// trusting the cached value.
						a.RecursiveRule = true;
						AnalyzedExpressions[rule.Expression] = a;
					}
					oldAnalyzedExpressions = null;
					foreach (var rule in rules) {
						RuleStack.Add(rule);
						Visit(rule.Expression);
						RuleStack.Remove(rule);
					}
				}
			}

			/// <summary>
			/// Gets the results of the analysis.
			/// </summary>
			public IReadOnlyDictionary<BnfExpression,BnfExpressionAnalysis> Results {
				get { return AnalyzedExpressions; }
			}

			/// <summary>
			/// Visits the expression.
			/// </summary>
			public override BnfExpressionAnalysis Visit (BnfExpression expression) {
				// ask the cache first
				BnfExpressionAnalysis cachedResult;
				if (AnalyzedExpressions.TryGetValue(expression, out cachedResult)) {
					// The recomputed value replaces the cached first-pass hint for recursive rules.
					if (cachedResult.RecursiveRule) {
						// have to actually compute if its a recursive rule
						// to figure out the exact min/max captures.
						var recomputed = base.Visit(expression);
						recomputed.RecursiveRule = true;
						AnalyzedExpressions[expression] = recomputed;
						return recomputed;
					}
					return cachedResult;
				}
				// then visit it
				var result = base.Visit(expression);
				// Keyed by expression equality, which compares formatted text, so identical
				// subexpressions in different rules share one entry.
				AnalyzedExpressions[expression] = result;
				return result;
			}

			/// <summary>
			/// Analyzes a reference to another rule.
			/// </summary>
			protected override BnfExpressionAnalysis VisitRule (BnfRuleExpression ruleExpression) {
				// An all-uppercase name counts as a terminal and is never resolved; "ID" is taken
				// as one token, "id" is looked up.
				if (ruleExpression.RuleName.ToUpperInvariant() == ruleExpression.RuleName) {
					// assume all terminals always capture one token
					return new BnfExpressionAnalysis { NeverFails = false, MinCaptures = 1, MaxCaptures = 1 };
				}
				if (RuleResolver == null) {
					throw new Exception("Rule expressions cannot be resolved because no library was provided to this "+typeof(BnfAnalysis).Name);
				}
				var resolvedRule = RuleResolver.ResolveRule(ruleExpression.RuleName);
				if (resolvedRule == null) {
					throw new Exception("Rule <"+ruleExpression.RuleName+"> was not found in the library or any of its references.");
				}
				// if involved in a recursive rule, return the
				// cached result (empty if not cached, so it will
				// take the minimum of this branch and the rest)
				if (RuleStack.Contains(resolvedRule)) {
					BnfExpressionAnalysis a;
					if (AnalyzedExpressions.TryGetValue(resolvedRule.Expression, out a)) {
						return new BnfExpressionAnalysis { MinCaptures = a.MinCaptures, MaxCaptures = a.MaxCaptures, NeverFails = a.NeverFails };
					} else {
						RecursiveRules.Add(resolvedRule);
						// The all-zero placeholder makes a recursive branch contribute nothing to
						// min, max or NeverFails on this pass.
						return new BnfExpressionAnalysis();
					}
				} else {
					// else compute normally
					RuleStack.Add(resolvedRule);
					try {
						return Visit(resolvedRule.Expression);
					} finally {
						// The finally keeps the stack balanced when resolution or analysis throws
						// further down.
						RuleStack.Remove(resolvedRule);
					}
				}
			}

			/// <summary>
			/// Analyzes a sequence.
			/// </summary>
			protected override BnfExpressionAnalysis VisitSequence (BnfSequenceExpression sequenceExpression) {
				var childOptions = sequenceExpression.Expressions.Select(e => Visit(e)).ToList();
				switch (sequenceExpression.SequenceOperator) {
					case BnfSequenceOperator.Then: return new BnfExpressionAnalysis {
						MinCaptures = childOptions.Sum(opt => opt.MinCaptures),
						MaxCaptures = childOptions.Any(opt => opt.MaxCaptures == int.MaxValue) ? int.MaxValue : childOptions.Sum(opt => opt.MaxCaptures),
						NeverFails = childOptions.All(opt => opt.NeverFails)
					};
					case BnfSequenceOperator.OneOrMoreOf:
					// For OneOrMoreOf at least one child must match, so the minimum is the smallest
					// child; for AllOf every child matches, so it is their sum. The maximum is the sum.
					case BnfSequenceOperator.AllOf: return new BnfExpressionAnalysis {
						MinCaptures = sequenceExpression.SequenceOperator == BnfSequenceOperator.AllOf ? childOptions.Sum(opt => opt.MinCaptures) : childOptions.Min(opt => opt.MinCaptures),
						MaxCaptures = childOptions.Any(opt => opt.MaxCaptures == int.MaxValue) ? int.MaxValue : childOptions.Sum(opt => opt.MaxCaptures),
						NeverFails = childOptions.All(opt => opt.NeverFails)
					};
					case BnfSequenceOperator.LongestOneOf:
					// Exactly one branch is taken: min over the smallest branch, max over the
					// largest, which keeps int.MaxValue without summing.
					case BnfSequenceOperator.OneOf: return new BnfExpressionAnalysis {
						MinCaptures = childOptions.Min(opt => opt.MinCaptures),
						MaxCaptures = childOptions.Max(opt => opt.MaxCaptures),
						NeverFails = childOptions.Any(opt => opt.NeverFails)
					};
					default: throw new NotSupportedException(sequenceExpression.SequenceOperator.ToString());
				}
			}
			protected override BnfExpressionAnalysis VisitLookAhead (BnfLookAheadExpression lookAheadExpression) {
				var childOptions = Visit(lookAheadExpression.Expression);
				// A look-ahead consumes and captures nothing; only Peek can inherit never-failing
				// from its child.
				return new BnfExpressionAnalysis {
					MinCaptures = 0,
					MaxCaptures = 0,
					NeverFails = lookAheadExpression.LookAheadOperator == BnfLookAheadOperator.Peek ? childOptions.NeverFails : false
				};
			}
			protected override BnfExpressionAnalysis VisitRepeat (BnfRepeatExpression repeatExpression) {
				if (repeatExpression.Maximum == 0) {
					// Maximum zero matches nothing and always succeeds, so the child is not
					// visited at all.
					return new BnfExpressionAnalysis { MinCaptures = 0, MaxCaptures = 0, NeverFails = true };
				}
				var childOptions = Visit(repeatExpression.Expression);
				// Example: minimum 2 of a child capturing at least 3 gives 6.
				var min = repeatExpression.Minimum * childOptions.MinCaptures;
				if (repeatExpression.Maximum == 1) {
					// optional
					return new BnfExpressionAnalysis {
						MinCaptures = min,
						MaxCaptures = childOptions.MaxCaptures,
						NeverFails = childOptions.NeverFails || repeatExpression.Minimum == 0
					};
				} else if (repeatExpression.Maximum == int.MaxValue || childOptions.MaxCaptures == int.MaxValue) {
					// unlimited
					return new BnfExpressionAnalysis {
						MinCaptures = min,
						MaxCaptures = childOptions.MaxCaptures > 0 ? int.MaxValue : 0,
						NeverFails = childOptions.NeverFails || repeatExpression.Minimum == 0
					};
				} else {
					// constrained
					return new BnfExpressionAnalysis {
						MinCaptures = min,
						MaxCaptures = repeatExpression.Maximum * childOptions.MaxCaptures,
						NeverFails = childOptions.NeverFails || repeatExpression.Minimum == 0
					};
				}
			}
			protected override BnfExpressionAnalysis VisitName (BnfNameExpression nameExpression) {
				var childOptions = Visit(nameExpression.Expression);
				// Naming wraps the child without changing counts or failure.
				return new BnfExpressionAnalysis { MinCaptures = childOptions.MinCaptures, MaxCaptures = childOptions.MaxCaptures, NeverFails = childOptions.NeverFails };
			}
			protected override BnfExpressionAnalysis VisitLiteral (BnfLiteralExpression literalExpression) {
				return new BnfExpressionAnalysis { NeverFails = false, MinCaptures = 1, MaxCaptures = 1 };
			}
			protected override BnfExpressionAnalysis VisitCustom (BnfCustomExpression customExpression) {
				var customExpressionCaptures = customExpression as IBnfCustomExpressionAnalysis;
				if (customExpressionCaptures != null) {
					// Custom expressions must supply their own analysis; others make the analysis
					// throw.
					return customExpressionCaptures.GetExpressionAnalysis();
				} else {
					throw new NotSupportedException("Cannot analyze expression.");
				}
			}

		}

		private readonly ExpressionAnalysisVisitor Visitor;

		/// <summary>
		/// Creates a new <see cref=".ctor"/>.
		/// </summary>
		private BnfAnalysis (ExpressionAnalysisVisitor visitor) {
			this.Visitor = visitor;
			// A snapshot of the keys at construction, in dictionary order.
			this.Expressions = visitor.Results.Keys.ToList();
		}

		public IReadOnlyList<BnfExpression> Expressions { get; private set; }
		public IReadOnlyDictionary<BnfExpression,BnfExpressionAnalysis> AnalysisMap { get { return Visitor.Results; } }
		public BnfExpressionAnalysis GetAnalysis (BnfExpression expression) {
			// Throws KeyNotFoundException for an expression the analysis never reached.
			return Visitor.Results[expression];
		}

		/// <summary>
		/// Analyzes the provided expression and returns the number of captures.
		/// </summary>
		public static BnfAnalysis Analyze (IEnumerable<BnfRule> rules, IBnfRuleResolver resolver = null) {
			if (rules == null) throw new ArgumentNullException("rules");
			// A null resolver works only while no non-terminal rule references appear.
			var visitor = new ExpressionAnalysisVisitor(resolver);
			visitor.Analyze(rules);
			return new BnfAnalysis(visitor);
		}
	}
}
