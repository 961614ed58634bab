using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Skybound.XBrowse.Mozilla.ManualMarshaling
{
	/// <summary>
	/// A native XPCOM object seen from managed code. <see cref="CreateWrapper"/> returns a transparent proxy of it
	/// that casts to each interop interface the native object answers to; calls on such an interface go to the
	/// matching slot of the native vtable through a delegate type generated from the interface method.
	/// </summary>
	/// <remarks>
	/// The wrapper keeps the references it took for the life of the process: the engine's objects may only be
	/// released on its own thread, which a finalizer is not.
	/// </remarks>
	internal class XpcomObject : MarshalByRefObject
	{
		delegate int QueryInterfaceFunction(IntPtr pUnk, ref Guid iid, out IntPtr ppv);
		delegate int ReleaseFunction(IntPtr pUnk);

		readonly IntPtr _InterfacePointer;
		readonly Dictionary<Guid, IntPtr> InterfacePointers = new Dictionary<Guid, IntPtr>();

		XpcomObject(IntPtr pInterface, Guid iid)
		{
			_InterfacePointer = pInterface;
			InterfacePointers[iid] = pInterface;
		}

		/// <summary>
		/// Gets the interface pointer that the wrapper was made for.
		/// </summary>
		public IntPtr InterfacePointer
		{
			get { return _InterfacePointer; }
		}

		/// <summary>
		/// Queries the native object; a pointer it returns is owned by the caller.
		/// </summary>
		public int QueryInterface(ref Guid iid, out IntPtr ppv)
		{
			return QueryInterface(_InterfacePointer, ref iid, out ppv);
		}

		/// <summary>
		/// Returns a wrapper of the native object as the interface, or null if it does not answer to it.
		/// </summary>
		public static object CreateWrapper(IntPtr pInterface, Type interfaceType, XpcomWrapApproach approach)
		{
			if (pInterface == IntPtr.Zero)
				return null;

			var iid = interfaceType.GUID;
			var pTyped = pInterface;
			if (approach != XpcomWrapApproach.DirectNoAddRef && QueryInterface(pInterface, ref iid, out pTyped) != Xpcom.NS_OK)
				return null;

			return new XpcomObjectProxy(new XpcomObject(pTyped, iid)).GetTransparentProxy();
		}

		/// <summary>
		/// Returns the pointer of the native object for the interface, or zero if it does not answer to it.
		/// </summary>
		IntPtr GetInterfacePointer(Type interfaceType)
		{
			var iid = interfaceType.GUID;
			lock (InterfacePointers)
			{
				IntPtr pInterface;
				if (!InterfacePointers.TryGetValue(iid, out pInterface))
				{
					if (QueryInterface(_InterfacePointer, ref iid, out pInterface) != Xpcom.NS_OK)
						pInterface = IntPtr.Zero;
					InterfacePointers[iid] = pInterface;
				}
				return pInterface;
			}
		}

		static IntPtr GetFunction(IntPtr pInterface, int slot)
		{
			return Marshal.ReadIntPtr(Marshal.ReadIntPtr(pInterface), slot * IntPtr.Size);
		}

		// The runtime hands back the managed delegate when a function pointer stands for one, as in the vtables of
		// managed objects, so these calls go through DynamicInvoke rather than a cast to the delegate type.

		internal static int QueryInterface(IntPtr pInterface, ref Guid iid, out IntPtr ppv)
		{
			var args = new object[] { pInterface, iid, IntPtr.Zero };
			var result = (int)Marshal.GetDelegateForFunctionPointer(GetFunction(pInterface, 0), typeof(QueryInterfaceFunction)).DynamicInvoke(args);
			ppv = (IntPtr)args[2];
			return result;
		}

		internal static int Release(IntPtr pInterface)
		{
			return (int)Marshal.GetDelegateForFunctionPointer(GetFunction(pInterface, 2), typeof(ReleaseFunction)).DynamicInvoke(pInterface);
		}

		/// <summary>
		/// Sends calls on the transparent proxy to the native object, and calls on XpcomObject's own members to
		/// the wrapper.
		/// </summary>
		sealed class XpcomObjectProxy : RealProxy, IRemotingTypeInfo
		{
			readonly XpcomObject Target;

			public XpcomObjectProxy(XpcomObject target) : base(typeof(XpcomObject))
			{
				Target = target;
			}

			public string TypeName { get; set; }

			public bool CanCastTo(Type fromType, object o)
			{
				return fromType.IsInterface && fromType.IsImport && Target.GetInterfacePointer(fromType) != IntPtr.Zero;
			}

			public override IMessage Invoke(IMessage msg)
			{
				var call = (IMethodCallMessage)msg;
				var method = (MethodInfo)call.MethodBase;
				var args = call.Args;
				try
				{
					object result;
					if (method.DeclaringType.IsInterface)
					{
						var pInterface = Target.GetInterfacePointer(method.DeclaringType);
						if (pInterface == IntPtr.Zero)
							throw new InvalidCastException("The native object does not implement " + method.DeclaringType.Name + ".");
						result = NativeMethod.Get(method).Invoke(pInterface, args);
					}
					else
					{
						result = method.Invoke(Target, args);
					}
					return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
				}
				catch (TargetInvocationException error)
				{
					return new ReturnMessage(error.InnerException, call);
				}
				catch (Exception error)
				{
					return new ReturnMessage(error, call);
				}
			}
		}

		/// <summary>
		/// The native side of an interface method: its vtable slot and a delegate type with the native signature,
		/// the interface pointer first and, unless the method preserves its signature, the result code returned
		/// and the managed return value moved to a trailing out parameter.
		/// </summary>
		sealed class NativeMethod
		{
			static readonly Dictionary<MethodInfo, NativeMethod> Methods = new Dictionary<MethodInfo, NativeMethod>();

			readonly int Slot;
			readonly Type DelegateType;
			readonly bool PreserveSig;
			readonly bool HasReturnValue;

			NativeMethod(MethodInfo method)
			{
				// Slots 0 to 2 belong to nsISupports; the interface's methods follow in declaration order.
				Slot = 3 + Array.IndexOf(method.DeclaringType.GetMethods(), method);
				PreserveSig = (method.MethodImplementationFlags & MethodImplAttributes.PreserveSig) != 0;
				HasReturnValue = method.ReturnType != typeof(void);

				var definition = XpcomMethodDefinition.FromInterfaceMethod(method);
				definition.Parameters.Insert(0, new XpcomParameter { ParameterAttributes = ParameterAttributes.None, ParameterType = typeof(IntPtr) });
				if (!PreserveSig)
				{
					var returnParameter = definition.ReturnParameter;
					definition.ReturnParameter = new XpcomParameter { ParameterType = typeof(int) };
					if (HasReturnValue)
					{
						returnParameter.ParameterType = returnParameter.ParameterType.MakeByRefType();
						returnParameter.ParameterAttributes = (returnParameter.ParameterAttributes | ParameterAttributes.Out) & ~ParameterAttributes.In;
						definition.Parameters.Add(returnParameter);
					}
				}

				var module = XpcomManualMarshaler.GetDynamicModule();
				lock (module)
					DelegateType = definition.DefineDelegateType(module, "XpcomObject<>" + method.DeclaringType.FullName + "<>" + method.Name + "<>" + method.MetadataToken);
			}

			public static NativeMethod Get(MethodInfo method)
			{
				lock (Methods)
				{
					NativeMethod nativeMethod;
					if (!Methods.TryGetValue(method, out nativeMethod))
						Methods[method] = nativeMethod = new NativeMethod(method);
					return nativeMethod;
				}
			}

			/// <summary>
			/// Calls the native method; out and ref values are copied back into args.
			/// </summary>
			public object Invoke(IntPtr pInterface, object[] args)
			{
				var nativeArgs = new object[args.Length + (!PreserveSig && HasReturnValue ? 2 : 1)];
				nativeArgs[0] = pInterface;
				Array.Copy(args, 0, nativeArgs, 1, args.Length);

				var function = Marshal.GetDelegateForFunctionPointer(GetFunction(pInterface, Slot), DelegateType);
				var result = function.DynamicInvoke(nativeArgs);
				Array.Copy(nativeArgs, 1, args, 0, args.Length);

				if (PreserveSig)
					return result;

				Marshal.ThrowExceptionForHR((int)result);
				return HasReturnValue ? nativeArgs[nativeArgs.Length - 1] : null;
			}
		}
	}
}
