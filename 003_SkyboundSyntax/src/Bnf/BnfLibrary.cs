using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using LinqExpression = System.Linq.Expressions.Expression;

namespace Skybound.Syntax.Bnf
{
	/// <summary>
	/// Holds a set of uniquely named rules plus referenced libraries, and compiles its public rules
	/// into dynamic methods on first use.
	/// </summary>
	public class BnfLibrary : IBnfRuleResolver
	{
		public BnfLibrary(BnfRule[] rules, BnfLibrary[] references = null)
		{
			if (rules == null)
				throw new ArgumentNullException("rules");
			_Rules = rules;
			// Missing references become an empty list, so lookups never need a null check.
			_References = references ?? EmptyArray < BnfLibrary > .Instance;
			RuleMap = new Dictionary < string, BnfRule > ();
			foreach (var rule in rules)
			{
				// Duplicate rule names are rejected here, so RuleMap holds exactly one entry per
				// rule.
				if (RuleMap.ContainsKey(rule.Name))
					throw new Exception("Internal Error: Rule '" + rule.Name + "' is declared twice.");
				RuleMap[rule.Name] = rule;
			}
		}

		private readonly Dictionary < string, BnfRule > RuleMap;
		private IReadOnlyList < BnfLibrary > _References;

		public IReadOnlyList < BnfLibrary > References
		{
			get
			{
				return _References;
			}
		}

		private IReadOnlyList < BnfRule > _Rules;

		public IReadOnlyList < BnfRule > Rules
		{
			get
			{
				return _Rules;
			}
		}

		private IReadOnlyList < BnfRule > _PublicRules;

		/// <summary>
		/// A list of rules to expose as public functions in a generated class.
		/// </summary>
		public IReadOnlyList < BnfRule > PublicRules
		{
			get
			{
				// Cached on first access; later changes to attributes are not seen.
				return _PublicRules ?? (_PublicRules = Rules.Where(rule => rule.Attributes.Any(a => a.Name == BnfAttribute.Public.Name)).ToList());
			}
		}

		private List < BnfRule > _NoInlineRules;

		/// <summary>
		/// A list of rules that must be emitted as separate methods and not inlined.
		/// This is used for recursive rules which would result in infinitely generating the parse path
		/// at compile time.
		/// </summary>
		public IReadOnlyList < BnfRule > NoInlineRules
		{
			get
			{
				// Rules marked NoInline, and rules the analysis finds recursive, get their own
				// methods so compilation does not expand them forever.
				return _NoInlineRules ?? (_NoInlineRules = Rules.Where(rule => rule.Attributes.Any(a => a.Name == BnfAttribute.NoInline.Name) || Analysis.GetAnalysis(rule.Expression).RecursiveRule).ToList());
			}
		}

		private BnfAnalysis _Analysis;

		public BnfAnalysis Analysis
		{
			get
			{
				// The analysis covers this library's rules and resolves references through this
				// library.
				return _Analysis ?? (_Analysis = BnfAnalysis.Analyze(Rules, this));
			}
		}

		public virtual System.Linq.Expressions.Expression < Func < bool > > GetLinqExpression(BnfRule rule, IBnfCompilationContext context)
		{
			MethodInfo invokeMethod;
			// A rule compiled as its own method is called through its wrapper, and the call's
			// value is the result's Success flag; other rules are expanded inline.
			if (ThunkMethods != null && ThunkMethods.TryGetValue(rule, out invokeMethod))
				return LinqExpression.Lambda < Func < bool >> (LinqExpression.Block(LinqExpression.Call(null, invokeMethod, context.ReaderParameter, context.ResultParameter), LinqExpression.Property(context.ResultParameter, "Success")));
			return context.GetLinqExpression(rule.Expression);
		}

		private static int DynamicAssemblyCount;
		private Dictionary < BnfRule, MethodInfo > ThunkMethods;

		/// <summary>
		/// Gets a <see cref="BnfRule"/> from this <see cref="BnfLibrary"/>.
		/// Returns <c>null</c> if it cannot be found here.
		/// </summary>
		/// <param name="ruleName">
		/// The unique name of the rule to get.
		/// </param>
		/// <returns>
		/// Returns the <see cref="BnfRule"/> specified by <paramref name="ruleName"/>
		/// if such rule exists, otherwise null.
		/// </returns>
		public BnfRule GetRule(string ruleName)
		{
			BnfRule rule;
			return RuleMap.TryGetValue(ruleName, out rule) ? rule : null;
		}

		BnfRule IBnfRuleResolver.ResolveRule(string ruleName)
		{
			BnfLibrary ignored;
			return ResolveRule(ruleName, out ignored);
		}

		/// <summary>
		/// Resolves a rule reference from this or the referenced libraries to concrete <see cref="BnfRule"/>
		/// instance and which <see cref="BnfLibrary"/> contained that rule.
		/// </summary>
		/// <param name="ruleName">
		/// The <see cref="BnfRule.Name"/> of the rule to get.
		/// </param>
		/// <param name="library">
		/// Receives a reference to the <see cref="BnfLibrary"/> that actually defined the rule.
		/// Used for multiple calls of <see cref="GetLinqExpression"/> to separate per-context
		/// calls of each library.
		/// </param>
		/// <returns>
		/// Returns the <see cref="BnfRule"/> specified by <paramref name="ruleName"/>
		/// if such rule exists, otherwise null.
		/// </returns>
		public BnfRule ResolveRule(string ruleName, out BnfLibrary library)
		{
			BnfLibrary temporaryResult;
			var ruleFromLibrary = GetRule(ruleName);
			if (ruleFromLibrary != null)
			{
				library = this;
				return ruleFromLibrary;
			}
			// References are searched in order and the first library that resolves the name wins,
			// including through nested references.
			var resultFromReference = (from lib in References select new
			{
				rule = lib.ResolveRule(ruleName, out temporaryResult),
				library = temporaryResult
			}).FirstOrDefault(a => a.library != null);
			if (resultFromReference == null)
			{
				library = null;
				return null;
			}
			library = resultFromReference.library;
			return resultFromReference.rule;
		}

		/// <summary>
		/// Applies a specified rule to a reader.
		/// </summary>
		/// <param name="publicRuleName">
		/// The name of the rule to <see cref="GetLinqExpression"/> and
		/// apply to <paramref name="reader"/>.
		/// </param>
		/// <param name="reader">
		/// The <see cref="TokenReader"/> to apply the rule to.
		/// If the rule does not consume the entire reader (it does not reach end-of-stream), the
		/// function returns false, and the <paramref name="reader"/> is rewound to its original position.
		/// </param>
		/// <returns>
		/// Returns true if the rule matches the sequence of tokens entirely (reaches end-of-stream,)
		/// otherwise false.  The <paramref name="reader"/> is restored to its original position if
		/// the rule cannot be applied to match the sequence of tokens entirely.
		/// </returns>
		public BnfResult EvaluateRule(string publicRuleName, TokenReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			return GetCompiledFunction(publicRuleName).Invoke(reader);
		}

		public BnfCompiledFunction GetCompiledFunction(string publicRuleName)
		{
			BnfCompiledFunction result;
			if (TryGetCompiledFunction(publicRuleName, out result))
				return result;
			// Also thrown for a name that exists but is not marked public, since only public rules
			// are compiled.
			throw new ArgumentException("ruleName");
		}

		public bool TryGetCompiledFunction(string publicRuleName, out BnfCompiledFunction function)
		{
			// Compiling happens only once; later calls reuse the cached functions.
			Compile();
			return CompiledPublicRules.TryGetValue(publicRuleName, out function);
		}

		private Dictionary < string, BnfCompiledFunction > CompiledPublicRules;

		/// <summary>
		/// Compiles and caches .NET IL for all public <see cref="BnfRule"/>s in this <see cref="BnfLibrary"/>.
		/// </summary>
		private void Compile()
		{
			if (CompiledPublicRules != null)
				return;
			// The counter gives each library's dynamic assembly a distinct name.
			var dynamicAssemblyName = "BnfLibrary!" + DynamicAssemblyCount++;
			var assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(dynamicAssemblyName), AssemblyBuilderAccess.Run);
			var moduleBuilder = assemblyBuilder.DefineDynamicModule(dynamicAssemblyName + ".dll");
			var typeBuilder = moduleBuilder.DefineType(dynamicAssemblyName + "<CompiledRule>");
			// Methods for recursive rules are declared before any body is compiled, so bodies can
			// call methods that do not exist yet.
			if (NoInlineRules.Count > 0)
			{
				var noInlineTypeBuilder = moduleBuilder.DefineType(dynamicAssemblyName + "<CompiledRuleThunk>");
				var thunk = new Dictionary < BnfRule, MethodBuilder > ();
				ThunkMethods = new Dictionary < BnfRule, MethodInfo > ();
				foreach (var rule in NoInlineRules)
				{
					// The real method for each no-inline rule goes on the main type, whose bodies
					// are filled in later.
					thunk[rule] = typeBuilder.DefineMethod(rule.Name, MethodAttributes.Public | MethodAttributes.Static, typeof(void), new [] { typeof(TokenReader), typeof(BnfResult) });
					// A small wrapper on a separate type just forwards to the real method;
					// building that type first gives compiled expressions a finished method to
					// call.
					var thunkWrapper = noInlineTypeBuilder.DefineMethod(rule.Name, MethodAttributes.Public | MethodAttributes.Static, typeof(void), new [] { typeof(TokenReader), typeof(BnfResult) });
					thunkWrapper.SetImplementationFlags(MethodImplAttributes.AggressiveInlining);
					var il = thunkWrapper.GetILGenerator();
					il.Emit(OpCodes.Ldarg, 0);
					il.Emit(OpCodes.Ldarg, 1);
					il.EmitCall(OpCodes.Call, (MethodInfo) thunk[rule], null);
					il.Emit(OpCodes.Ret);
					ThunkMethods[rule] = thunkWrapper;
				}
				// Finished methods replace the builder handles, because a call to a method that is
				// not finished cannot be compiled.
				var wrapperType = noInlineTypeBuilder.CreateType();
				foreach (var rule in NoInlineRules)
					if ((ThunkMethods[rule] = wrapperType.GetMethod(rule.Name, BindingFlags.Public | BindingFlags.Static, null, new [] { typeof(TokenReader), typeof(BnfResult) }, null)) == null)
						throw new Exception("oops");
				// These bodies may call the wrappers, which ThunkMethods already maps to finished
				// methods.
				foreach (var rule in NoInlineRules)
					BnfCompilation.CompileLibraryFunction(this, rule.Expression).CompileToMethod(thunk[rule]);
			}
			var compiled = new Dictionary < BnfRule, MethodBuilder > ();
			foreach (var rule in PublicRules)
				compiled[rule] = typeBuilder.DefineMethod(rule.Name, MethodAttributes.Public | MethodAttributes.Static, typeof(BnfResult), new [] { typeof(TokenReader) });
			foreach (var rule in PublicRules)
				BnfCompilation.CompilePublicFunction(this, new BnfRuleExpression(rule.Name)).CompileToMethod(compiled[rule]);
			// Public methods are looked up on the finished type, since MethodBuilders cannot be
			// bound to delegates.
			var dynamicType = typeBuilder.CreateType();
			//  Construct public functions.
			CompiledPublicRules = new Dictionary < string, BnfCompiledFunction > ();
			foreach (var rule in PublicRules)
			{
				var method = dynamicType.GetMethod(compiled[rule].Name, BindingFlags.Public | BindingFlags.Static, null, new [] { typeof(TokenReader) }, null);
				CompiledPublicRules[rule.Name] = (BnfCompiledFunction) Delegate.CreateDelegate(typeof(BnfCompiledFunction), method);
			}
		}

		/// <summary>
		/// Parses a BNF library from the specified string.
		/// </summary>
		/// <param name="libraryString">
		/// The string to parse.
		/// </param>
		/// <param name="references">
		/// The <see cref="BnfLibrary"/>s to utilize as references in the returned <see cref="BnfLibrary"/>.
		/// This allows rules to reference rules that were defined in another library.
		/// </param>
		/// <returns>
		/// Returns a new instance of <see cref="BnfLibrary"/>.
		/// </returns>
		/// <exception cref="ArgumentException">
		/// The string could not be parsed.
		/// </exception>
		public static BnfLibrary ParseOrThrow(string libraryString, params BnfLibrary[] references)
		{
			if (libraryString == null)
				throw new ArgumentNullException("libraryString");
			var reader = SyntaxLexer.CreateReader(libraryString);
			// Throws if the text cannot be fully parsed as a list of rules.
			var rules = ParseError.ParseOrThrow(BnfParser.ParseRuleList, reader);
			return new BnfLibrary(rules, references);
		}

		public static BnfLibrary Parse(IEnumerable < Token > tokens, ICollection < ParseError > errorLog, params BnfLibrary[] references)
		{
			if (tokens == null)
				throw new ArgumentNullException("tokens");
			if (errorLog == null)
				throw new ArgumentNullException("errorLog");
			var reader = new TokenReader(tokens);
			// Parse errors are added to errorLog instead of thrown; the library is built from
			// whatever rules come back.
			var rules = ParseError.ParseUntilEndOfStream(BnfParser.ParseRuleList, reader, errorLog);
			return new BnfLibrary(rules, references);
		}
	}
}
