/*
 * Turns a managed interface method, read by reflection, into a description of its return value and
 * parameters, then emits a matching delegate type into a dynamic module. FromInterfaceMethod keeps
 * only the interop attributes that matter for marshaling: PreserveSig on the method, In/Out on
 * parameters, and a MarshalAs that is rewritten so that object and COM-import interface values go
 * through XpcomInterfaceMarshaler. DefineDelegateType later attaches those attribute builders to
 * the Invoke method of a new MulticastDelegate subclass. A separate method-only attribute carries
 * a CallingConvention value.
 */
using Skybound.XBrowse.Mozilla.ManualMarshaling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security;
using Skybound.XBrowse.Mozilla.XpcomInterop;

namespace Skybound.XBrowse.Mozilla.ManualMarshaling
{
	/// <summary>
	/// Method-level attribute builders are kept in the inherited CustomAttributes list and end up
	/// on the emitted Invoke method.
	/// </summary>
	internal class XpcomMethodDefinition :XpcomDefinition
	{
		public string Name { get; set; }
		public XpcomParameter ReturnParameter { get; set; }
		public List<XpcomParameter> Parameters { get { return _Parameters; } }
		/// <summary>
		/// Entries keep the declared parameter order, because DefineDelegateType indexes this list
		/// in step with the signature type array.
		/// </summary>
		private List<XpcomParameter> _Parameters = new List<XpcomParameter>();

		public static XpcomMethodDefinition FromInterfaceMethod(MethodInfo interfaceMethod)
		{
			if (interfaceMethod == null) throw new ArgumentNullException("interfaceMethod");

			var method = new XpcomMethodDefinition();
			// Only PreserveSig is copied from the method itself; every other method attribute is
			// dropped.
			method.CustomAttributes.AddRange(
				interfaceMethod.GetCustomAttributesData()
					.Where(d => d.AttributeType == typeof(PreserveSigAttribute))
					.Select(ToCustomAttributeBuilder)
			);

			method.ReturnParameter = new XpcomParameter()
			{
				ParameterType = interfaceMethod.ReturnType,
				ParameterAttributes = interfaceMethod.ReturnParameter.Attributes
			};
			// A null result means the return value needs no MarshalAs, so nothing is added.
			var returnTypeCustomAttr = GetMarshalAsAttributeBuilder(interfaceMethod.ReturnParameter);
			if (returnTypeCustomAttr != null) method.ReturnParameter.CustomAttributes.Add(returnTypeCustomAttr);

			var parameterInfos = interfaceMethod.GetParameters();
			for (var i = 0; i < parameterInfos.Length; i++)
			{
				var parameter = new XpcomParameter()
				{
					ParameterType = parameterInfos[i].ParameterType,
					ParameterAttributes = parameterInfos[i].Attributes
				};
				// Of the parameter's own attributes only In and Out survive; MarshalAs is handled
				// separately just below.
				parameter.CustomAttributes.AddRange(
					parameterInfos[i].GetCustomAttributesData()
					.Where(data => data.AttributeType == typeof(InAttribute) || data.AttributeType == typeof(OutAttribute))
					.Select(ToCustomAttributeBuilder)
				);

				var paramTypeCustomAttr = GetMarshalAsAttributeBuilder(parameterInfos[i]);
				if (paramTypeCustomAttr != null) parameter.CustomAttributes.Add(paramTypeCustomAttr);

				method.Parameters.Add(parameter);
			}

			return method;
		}

		/// <summary>
		/// Decides the MarshalAs for one parameter or return value, looking through ref and array
		/// types to the element type, so ref nsIFoo or object[] is judged as nsIFoo or object. For
		/// object and interface types, a missing MarshalAs or IUnknown/Interface becomes a
		/// CustomMarshaler using XpcomInterfaceMarshaler, an explicit CustomMarshaler is copied
		/// unchanged further down, and any other value throws MarshalDirectiveException.
		/// </summary>
		private static CustomAttributeBuilder GetMarshalAsAttributeBuilder(ParameterInfo paramInfo)
		{
			var paramType = paramInfo.ParameterType;
			if (paramType.IsByRef || paramType.IsArray) paramType = paramType.GetElementType();

			var marshalAsInfo = paramInfo.GetCustomAttribute<MarshalAsAttribute>();

			if (paramType == typeof(object))
			{
				if (marshalAsInfo == null || marshalAsInfo.Value == UnmanagedType.IUnknown || marshalAsInfo.Value == UnmanagedType.Interface)
				{
					return new CustomAttributeBuilder(
							typeof(MarshalAsAttribute).GetConstructor(new[] { typeof(UnmanagedType) }),
							new object[] { UnmanagedType.CustomMarshaler },
							new[] { typeof(MarshalAsAttribute).GetField("MarshalTypeRef"), typeof(MarshalAsAttribute).GetField("MarshalCookie") },
							new object[] { typeof(XpcomInterfaceMarshaler), typeof(nsISupports).AssemblyQualifiedName }
						);
				}
				else if (marshalAsInfo.Value != UnmanagedType.CustomMarshaler)
				{
					throw new MarshalDirectiveException();
				}
			}
			else if (paramType.IsInterface)
			{
				// An interface can be marshaled only if it has a Guid, is declared
				// InterfaceIsIUnknown and is ComImport; lacking any of these throws.
				var guidAttribute = paramType.GetCustomAttribute<GuidAttribute>();
				var interfaceTypeAttribute = paramType.GetCustomAttribute<InterfaceTypeAttribute>();
				if (guidAttribute == null || interfaceTypeAttribute == null || interfaceTypeAttribute.Value != ComInterfaceType.InterfaceIsIUnknown || paramType.GetCustomAttribute<ComImportAttribute>() == null)
				{
					throw new MarshalDirectiveException();
				}

				if (marshalAsInfo == null || marshalAsInfo.Value == UnmanagedType.IUnknown || marshalAsInfo.Value == UnmanagedType.Interface)
				{
					// The cookie names the type the marshaler should produce: nsISupports when
					// IUnknown was requested, otherwise the parameter's own interface type.
					string selectedType = (marshalAsInfo != null && marshalAsInfo.Value == UnmanagedType.IUnknown) ? typeof(nsISupports).AssemblyQualifiedName : paramType.AssemblyQualifiedName;
					return new CustomAttributeBuilder(
							typeof(MarshalAsAttribute).GetConstructor(new[] { typeof(UnmanagedType) }),
							new object[] { UnmanagedType.CustomMarshaler },
							new[] { typeof(MarshalAsAttribute).GetField("MarshalTypeRef"), typeof(MarshalAsAttribute).GetField("MarshalCookie") },
							new object[] { typeof(XpcomInterfaceMarshaler), selectedType }
						);
				}
				else if (marshalAsInfo.Value != UnmanagedType.CustomMarshaler)
				{
					throw new MarshalDirectiveException();
				}
			}

			// Rebuilds the declared MarshalAs for every other case, copying only named fields that
			// differ from their defaults; an ArraySubType of zero or a SizeConst of 0 is therefore
			// not carried over.
			if (marshalAsInfo != null)
			{
				var namedArguments = new List<FieldInfo>();
				var namedValues = new List<object>();

				if (marshalAsInfo.MarshalType != null)
				{
					namedArguments.Add(typeof(MarshalAsAttribute).GetField("MarshalType"));
					namedValues.Add(marshalAsInfo.MarshalType);
				}

				if (marshalAsInfo.MarshalTypeRef != null)
				{
					namedArguments.Add(typeof(MarshalAsAttribute).GetField("MarshalTypeRef"));
					namedValues.Add(marshalAsInfo.MarshalTypeRef);
				}

				if (marshalAsInfo.ArraySubType != default(UnmanagedType))
				{
					namedArguments.Add(typeof(MarshalAsAttribute).GetField("ArraySubType"));
					namedValues.Add(marshalAsInfo.ArraySubType);
				}

				if (marshalAsInfo.SizeConst != 0)
				{
					namedArguments.Add(typeof(MarshalAsAttribute).GetField("SizeConst"));
					namedValues.Add(marshalAsInfo.SizeConst);
				}

				if (marshalAsInfo.MarshalCookie != null)
				{
					namedArguments.Add(typeof(MarshalAsAttribute).GetField("MarshalCookie"));
					namedValues.Add(marshalAsInfo.MarshalCookie);
				}

				if (marshalAsInfo.SizeParamIndex != 0)
				{
					// The callers insert the interface pointer as parameter 0, so the index moves up by one.
					namedArguments.Add(typeof(MarshalAsAttribute).GetField("SizeParamIndex"));
					// For example, a declared SizeParamIndex of 2 is emitted as 3.
					namedValues.Add((short)(marshalAsInfo.SizeParamIndex + 1));
				}

				// MarshalAsAttribute's settings are fields, so the property arrays stay empty.
				return new CustomAttributeBuilder(
					typeof(MarshalAsAttribute).GetConstructor(new[] { typeof(UnmanagedType) }),
					new object[] { marshalAsInfo.Value },
					new PropertyInfo[0],
					new object[0],
					namedArguments.ToArray(),
					namedValues.ToArray()
				);
			}

			// Reached only when no MarshalAs was declared and the type is neither object nor an
			// interface.
			return null;
		}

		/// <summary>
		/// CustomAttributeBuilder takes named properties and named fields as separate arrays, so
		/// the named arguments are split by IsField while keeping member and value lists aligned.
		/// </summary>
		private static CustomAttributeBuilder ToCustomAttributeBuilder(CustomAttributeData data)
		{
			if (data == null) return null;
			return new CustomAttributeBuilder(
				data.Constructor,
				data.ConstructorArguments.Select(a => a.Value).ToArray(),
				data.NamedArguments.Where(a => !a.IsField).Select(a => (PropertyInfo)a.MemberInfo).ToArray(),
				data.NamedArguments.Where(a => !a.IsField).Select(a => a.TypedValue.Value).ToArray(),
				data.NamedArguments.Where(a => a.IsField).Select(a => (FieldInfo)a.MemberInfo).ToArray(),
				data.NamedArguments.Where(a => a.IsField).Select(a => a.TypedValue.Value).ToArray()
			);
		}

		/// <summary>
		/// Emits a sealed MulticastDelegate subclass with the usual (object, IntPtr) constructor
		/// and BeginInvoke, EndInvoke and Invoke methods, all flagged CodeTypeMask so the runtime
		/// supplies their bodies. ModuleBuilder.DefineType throws if typeName is already defined in
		/// the module, so each method needs its own name.
		/// </summary>
		public Type DefineDelegateType(ModuleBuilder dynamicModule, string typeName)
		{
			if (dynamicModule == null) throw new ArgumentNullException("dynamicModule");
			if (typeName == null) throw new ArgumentNullException("typeName");

			var dynamicType = dynamicModule.DefineType(
					typeName.ToString(),
					TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.AutoClass,
					typeof(MulticastDelegate)
				);

			var constructor = dynamicType.DefineConstructor(
					MethodAttributes.Public
						| MethodAttributes.HideBySig | MethodAttributes.RTSpecialName
						| MethodAttributes.SpecialName,
					CallingConventions.Standard,
					new[] { typeof(object), typeof(IntPtr) }
				);
			constructor.SetImplementationFlags(MethodImplAttributes.CodeTypeMask);

			var delegateMethodAttributes = MethodAttributes.Public
						| MethodAttributes.HideBySig | MethodAttributes.NewSlot
						| MethodAttributes.Virtual;

			// The parameter types are used exactly as stored; no extra slot is added here.
			var signatureClasses = Parameters.Select(p => p.ParameterType).ToArray();

			// BeginInvoke takes the same parameters plus a callback and a state object, so a
			// method with 2 parameters gets 4 slots: the two types, then AsyncCallback, then
			// object.
			var asyncSignatureClasses = new Type[this.Parameters.Count + 2];
			signatureClasses.CopyTo(asyncSignatureClasses, 0);
			asyncSignatureClasses[asyncSignatureClasses.Length - 2] = typeof(AsyncCallback);
			asyncSignatureClasses[asyncSignatureClasses.Length - 1] = typeof(object);

			var asyncMethodBuilder = dynamicType.DefineMethod(
					"BeginInvoke",
					delegateMethodAttributes, CallingConventions.Standard,
					typeof(IAsyncResult), asyncSignatureClasses
				);
			asyncMethodBuilder.SetImplementationFlags (MethodImplAttributes.CodeTypeMask);

			var endInvokeMethodBuilder = dynamicType.DefineMethod(
					"EndInvoke",
					delegateMethodAttributes, CallingConventions.Standard,
					typeof(IAsyncResult), new[] { typeof(IAsyncResult) }
				);
			endInvokeMethodBuilder.SetImplementationFlags(MethodImplAttributes.CodeTypeMask);

			var methodBuilder = dynamicType.DefineMethod(
					"Invoke",
					delegateMethodAttributes, CallingConventions.Standard,
					this.ReturnParameter.ParameterType, signatureClasses
				);
			methodBuilder.SetImplementationFlags(MethodImplAttributes.CodeTypeMask);

			// Invoke is marked SuppressUnmanagedCodeSecurity in addition to the copied attributes.
			methodBuilder.SetCustomAttribute(new CustomAttributeBuilder(
					typeof(SuppressUnmanagedCodeSecurityAttribute).GetConstructor(Type.EmptyTypes),
					new object[0]
				));

			// Method-level builders, such as PreserveSig, are applied to Invoke only, not to
			// BeginInvoke or EndInvoke.
			foreach (var customAttribute in this.CustomAttributes) methodBuilder.SetCustomAttribute(customAttribute);
			// Position 0 in DefineParameter is the return value; real parameters start at 1, hence
			// p + 1 below.
			var returnParam = methodBuilder.DefineParameter(0, this.ReturnParameter.ParameterAttributes, null);
			foreach (var customAttribute in this.ReturnParameter.CustomAttributes) returnParam.SetCustomAttribute(customAttribute);

			for (var p = 0; p < signatureClasses.Length; p++)
			{
				var param = methodBuilder.DefineParameter(p + 1, this.Parameters[p].ParameterAttributes, null);
				foreach (var customAttribute in this.Parameters[p].CustomAttributes) param.SetCustomAttribute(customAttribute);
			}

			// CreateType completes the type, so no members can be added after this call.
			return dynamicType.CreateType();
		}
	}

	/// <summary>
	/// Records a calling convention on a method; it may be applied only to methods and is not
	/// inherited by overrides.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited=false)]
	internal sealed class XpcomCallingConventionAttribute : Attribute
	{
		public XpcomCallingConventionAttribute(CallingConvention callingConvention)
		{
			CallingConvention = callingConvention;
		}
		/// <summary>
		/// The value is set once by the constructor and cannot be changed afterwards.
		/// </summary>
		public CallingConvention CallingConvention { get; private set; }
	}
}
