/*
 * Lets managed objects be handed to native XPCOM code, and turns native pointers back into managed
 * objects. For each concrete managed type, CreateVTableMap emits one static thunk per
 * COM-interface method into a shared dynamic module and builds one vtable per interface GUID,
 * cached in VTableMap. QueryNativeInterface then allocates a small block holding that vtable, a
 * GCHandle to the object and a reference count, which the shared nsISupports entries manage. Wrap
 * recognizes such blocks by their first vtable slot and returns the managed object instead of a
 * wrapper.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.ManualMarshaling
{
	/// <summary>
	/// Exposes managed objects to native XPCOM code through vtables generated at runtime. Delegates whose
	/// function pointers are passed to native code are kept in a static list so that the garbage collector
	/// does not collect them while native code may still be using them.
	/// </summary>
	internal class XpcomManualMarshaler : IXpcomMarshaler
	{
		public const int NS_OK = 0;
		public const int NS_NOINTERFACE = unchecked((int)0x80004002); // same as Marshal.E_NOINTERFACE

		/// <summary>
		/// Native-callable signatures for the three nsISupports entries placed at the start of
		/// every generated vtable.
		/// </summary>
		private delegate int ManagedQueryInterfaceDelegate(IntPtr pUnk, ref Guid iid, out IntPtr ppv);
		private delegate int ManagedAddRefDelegate(IntPtr pUnk);
		private delegate int ManagedReleaseDelegate(IntPtr pUnk);

		/// <summary>
		/// Keyed by concrete type, then by interface GUID; each vtable is allocated once per type
		/// and shared by every block created for that type.
		/// </summary>
		private static ConcurrentDictionary<Type, Dictionary<Guid, IntPtr>> VTableMap = new ConcurrentDictionary<Type, Dictionary<Guid, IntPtr>>();
		private static List<Delegate> StrongReferences = new List<Delegate>();

		/// <summary>
		/// These pointers fill slots 0 to 2 of every vtable, and slot 0 doubles as the marker Wrap
		/// uses to spot managed-implemented pointers.
		/// </summary>
		private static readonly IntPtr ManagedQueryInterfacePtr = Marshal.GetFunctionPointerForDelegate(ReferenceForever(Delegate.CreateDelegate(typeof(ManagedQueryInterfaceDelegate), typeof(XpcomManualMarshaler).GetMethod("ManagedQueryInterface", BindingFlags.NonPublic | BindingFlags.Static))));
		private static readonly IntPtr ManagedAddRefPtr = Marshal.GetFunctionPointerForDelegate(ReferenceForever(Delegate.CreateDelegate(typeof(ManagedAddRefDelegate), typeof(XpcomManualMarshaler).GetMethod("ManagedAddRef", BindingFlags.NonPublic | BindingFlags.Static))));
		private static readonly IntPtr ManagedReleasePtr = Marshal.GetFunctionPointerForDelegate(ReferenceForever(Delegate.CreateDelegate(typeof(ManagedReleaseDelegate), typeof(XpcomManualMarshaler).GetMethod("ManagedRelease", BindingFlags.NonPublic | BindingFlags.Static))));

		public static IXpcomMarshaler Instance
		{
			get { return _Instance ?? (_Instance = new XpcomManualMarshaler()); }
		}
		private static IXpcomMarshaler _Instance;

		/// <summary>
		/// Stays on the managed side: an XpcomObject is re-wrapped around the same native pointer,
		/// any other object is returned as itself only when its type implements the requested
		/// interface, and null gives null.
		/// </summary>
		public object QueryInterface(object instance, Type interfaceType)
		{
			var wrapper = instance as XpcomObject;
			if (wrapper != null)
			{
				// need to re-wrap XpcomObject instances to use a different interface
				return XpcomObject.CreateWrapper(wrapper.InterfacePointer, interfaceType, XpcomWrapApproach.Default);
			}
			else if (instance != null)
			{
				// we check to make sure the requested interface is supported, for consistency with the dynamic approach
				return instance.GetType().FindInterfaces(delegate(Type t, object _) { return t == interfaceType; }, null).Any() ? instance : null;
			}
			return null;
		}

		/// <summary>
		/// Zero gives null. A first vtable entry equal to ManagedQueryInterfacePtr means the block
		/// came from AllocInterfacePointer, so slot 1 holds a GCHandle to the original object; any
		/// other pointer gets a native wrapper.
		/// </summary>
		public object Wrap(IntPtr pInterface, Type interfaceType, XpcomWrapApproach approach)
		{
			if (pInterface == IntPtr.Zero)
			{
				return null;
			}
			unsafe
			{
				if ((*(IntPtr**)pInterface)[0] == ManagedQueryInterfacePtr)
				{
					var gch = GCHandle.FromIntPtr(((IntPtr*)pInterface)[1]);
					if (!gch.IsAllocated)
					{
						return IntPtr.Zero;
					}
					return gch.Target.GetType().FindInterfaces(delegate(Type t, object _) { return t == interfaceType; }, null).Any() ? gch.Target : null;
				}
				return XpcomObject.CreateWrapper(pInterface, interfaceType, approach);
			}
		}

		/// <summary>
		/// XpcomObject instances forward to the native QueryInterface. For other objects the type's
		/// vtable map is built on first use and reused afterwards; an unknown GUID or a null
		/// instance gives NS_NOINTERFACE with ppv zero, and each success allocates a fresh block
		/// with a count of 1.
		/// </summary>
		public int QueryNativeInterface(object instance, Guid uid, out IntPtr ppv)
		{
			var xco = instance as XpcomObject;
			if (xco != null)
			{
				return xco.QueryInterface(ref uid, out ppv);
			}
			else if (instance != null)
			{
				Type instanceType = instance.GetType();
				Dictionary<Guid, IntPtr> vtableMap;
				if (!VTableMap.TryGetValue(instanceType, out vtableMap))
				{
					VTableMap[instanceType] = vtableMap = CreateVTableMap(instanceType);
				}
				IntPtr vtable;
				if (!vtableMap.TryGetValue(uid, out vtable))
				{
					ppv = IntPtr.Zero;
					return NS_NOINTERFACE;
				}
				ppv = AllocInterfacePointer(instance, vtable);
				return NS_OK;
			}
			else
			{
				ppv = IntPtr.Zero;
				return NS_NOINTERFACE;
			}
		}

		private static ModuleBuilder DynamicModule;
		/// <summary>
		/// Built on the first call and then reused, so thunk and delegate types for every managed
		/// type live in one Run-only dynamic assembly, strong-named with a key read from an
		/// embedded resource.
		/// </summary>
		internal static ModuleBuilder GetDynamicModule()
		{
			if (DynamicModule == null)
			{
				var file = typeof(XpcomManualMarshaler).Assembly.GetManifestResourceStream(typeof(XpcomManualMarshaler).Namespace + ".RuntimeGenerated.snk");
				var keyPair = new StrongNameKeyPair(new BinaryReader(file).ReadBytes((int)file.Length));
				var name = new AssemblyName("Skybound.XBrowse.Mozilla.RuntimeGenerated") { KeyPair = keyPair };
				var generatedAssembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
				DynamicModule = generatedAssembly.DefineDynamicModule(generatedAssembly.GetName().Name);
			}
			return DynamicModule;
		}

		/// <summary>
		/// Block layout: slot 0 the vtable, slot 1 a GCHandle keeping the object alive, slot 2 the
		/// reference count starting at 1.
		/// </summary>
		private static unsafe IntPtr AllocInterfacePointer(object instance, IntPtr vtable)
		{
			var pUnk = (IntPtr*)Marshal.AllocCoTaskMem(IntPtr.Size * 2 + 2 * sizeof(IntPtr));
			pUnk[0] = vtable;
			pUnk[1] = GCHandle.ToIntPtr(GCHandle.Alloc(instance));
			pUnk[2] = new IntPtr(1);
			return (IntPtr)pUnk;
		}

		/// <summary>
		/// Two passes: first one static thunk is emitted per method of every ComImport interface
		/// the type implements and the thunk type is baked; then one vtable per interface, plus
		/// nsISupports, is laid out with slots past the first three bound to those thunks.
		/// </summary>
		private static unsafe Dictionary<Guid, IntPtr> CreateVTableMap(Type instanceType)
		{
			// create dynamic module to hold generated types
			var module = GetDynamicModule();

			// create type to hold all the delegate thunks
			var thunksType = module.DefineType(instanceType.FullName + "<>XpcomVTThunks", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Abstract);

			// find all COM interfaces to be generated
			var iComInterfaces = instanceType.FindInterfaces(delegate(Type iface, object _) { return iface.IsDefined(typeof(ComImportAttribute)); }, null).ToList();

			// create thunks for all interface methods
			var xpcomMethods = new Dictionary<MethodInfo, XpcomMethodDefinition>();
			foreach (var iface in iComInterfaces)
			{
				var map = instanceType.GetInterfaceMap(iface);
				for (int i = 0; i < map.InterfaceMethods.Length; i++)
				{
					var method = map.InterfaceMethods[i];

					// define the thunk method
					var xm = XpcomMethodDefinition.FromInterfaceMethod(method);
					// Type, declaring interface and method name keep names apart except for
					// overloads, which is why the later lookup also compares parameter types.
					xm.Name = instanceType.FullName + "<>" + method.DeclaringType.FullName + "<>" + method.Name;
					xpcomMethods.Add(method, xm);
					// Argument 0 of every thunk is the native interface pointer, so the method's
					// own arguments move to index 1 and up.
					xm.Parameters.Insert(0, new XpcomParameter { ParameterAttributes = ParameterAttributes.None, ParameterType = typeof(IntPtr) });
					bool isPreserveSig = method.IsDefined(typeof(PreserveSigAttribute));
					bool returnsVoid = method.ReturnType == typeof(void);
					// Without PreserveSig the thunk returns an HRESULT and the managed result
					// moves to a trailing out parameter: string GetName() becomes int Thunk(IntPtr
					// pUnk, out string result), and a void method becomes int Thunk(IntPtr pUnk).
					if (!isPreserveSig)
					{
						var origReturnParam = xm.ReturnParameter;
						xm.ReturnParameter = new XpcomParameter { ParameterType = typeof(int) };
						if (!returnsVoid)
						{
							origReturnParam.ParameterType = origReturnParam.ParameterType.MakeByRefType();
							origReturnParam.ParameterAttributes |= ParameterAttributes.Out;
							origReturnParam.ParameterAttributes &= ~ParameterAttributes.In;
							xm.Parameters.Add(origReturnParam);
						}
					}
					// Family | FamANDAssem combine to the Public access value (4 | 2 = 6), which
					// is why the BindingFlags.Public lookup further down finds these thunks.
					var il = thunksType.DefineMethod(xm.Name, MethodAttributes.Family | MethodAttributes.Static | MethodAttributes.FamANDAssem, xm.ReturnParameter.ParameterType, xm.Parameters.Select(delegate(XpcomParameter p) { return p.ParameterType; }).ToArray()).GetILGenerator();
					var localGch = il.DeclareLocal(typeof(GCHandle));
					var localException = il.DeclareLocal(typeof(Exception));
					var localReturnVariable = il.DeclareLocal(typeof(int));
					var endOfMethod = il.DefineLabel();
					il.BeginExceptionBlock();
					// The out pointer is pushed before the target object so that after the call
					// the stack holds address then value, as stobj needs.
					if (!isPreserveSig && !returnsVoid)
					{
						il.Emit(OpCodes.Ldarg, (short)(xm.Parameters.Count - 1));
					}

					// object instance = GCHandle.FromIntPtr(((IntPtr*)pUnk)[1]).Target;
					il.Emit(OpCodes.Ldarg_0); // pUnk
					il.EmitCall(OpCodes.Call, typeof(IntPtr).FindMembers(MemberTypes.Method, BindingFlags.Public | BindingFlags.Static, delegate(MemberInfo mem, object _) { return mem.Name == "op_Explicit" && ((MethodInfo)mem).ReturnType == typeof(void*); }, null).First() as MethodInfo, null); // (IntPtr*)pUnk
					il.Emit(OpCodes.Sizeof, typeof(IntPtr)); // (IntPtr*)pUnk, sizeof(IntPtr)
					il.Emit(OpCodes.Add); // (IntPtr*)pUnk + 1
					il.Emit(OpCodes.Ldobj, typeof(IntPtr)); // ((IntPtr*)pUnk)[1]
					il.EmitCall(OpCodes.Call, typeof(GCHandle).GetMethod("FromIntPtr", BindingFlags.Public | BindingFlags.Static), null); // GCHandle.FromIntPtr(((IntPtr*)pUnk)[1])
					il.Emit(OpCodes.Stloc_S, localGch); // var gch = .. ; stloc gch
					il.Emit(OpCodes.Ldloca_S, localGch); // ldloca gch
					il.EmitCall(OpCodes.Call, typeof(GCHandle).GetMethod("get_Target", BindingFlags.Public | BindingFlags.Instance), null); // gch.Target
					// An object not implementing the interface throws here, inside the try, and
					// the caller receives an HRESULT.
					il.Emit(OpCodes.Castclass, iface);	// ((<iface>)gch.Target)

					// object.Method(..)
					for (int j = 0; j < method.GetParameters().Length; j++)
					{
						il.Emit(OpCodes.Ldarg, (short)(j + 1)); // ldarg.x = argument pushed onto CLR stack
					}
					il.EmitCall(OpCodes.Callvirt, method, null);
					if (isPreserveSig && !returnsVoid)
					{
						// The preserved result becomes the thunk's return value.
						il.Emit(OpCodes.Stloc, localReturnVariable);
					}
					if (!isPreserveSig && method.ReturnType != typeof(void))
					{
						// Stores the result through the out pointer; stobj takes value types and references alike.
						il.Emit(OpCodes.Stobj, method.ReturnType);
						il.Emit(OpCodes.Ldc_I4_0);
						il.Emit(OpCodes.Stloc, localReturnVariable);
						il.Emit(OpCodes.Leave, endOfMethod);
					}

					// default exception handling
					il.BeginCatchBlock(typeof(Exception));
					il.Emit(OpCodes.Stloc, localException); // exception must be stored temporarily to ensure proper stack balance
					il.Emit(OpCodes.Ldloc, localException); // ..so that it can be restored here
					il.EmitCall(OpCodes.Call, typeof(Marshal).GetMethod("GetHRForException", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Exception) }, null), null); // Marshal.GetHRForException(ex)
					il.Emit(OpCodes.Stloc, localReturnVariable);
					il.Emit(OpCodes.Leave, endOfMethod);
					il.EndExceptionBlock();
					il.MarkLabel(endOfMethod);
					// Only a PreserveSig method returning void yields a void thunk; every other
					// thunk returns the int held in the local.
					if (xm.ReturnParameter.ParameterType != typeof(void))
					{
						il.Emit(OpCodes.Ldloc, localReturnVariable);
					}
					il.Emit(OpCodes.Ret);
				}
			}
			var Thunks = thunksType.CreateType();

			var vtableMap = new Dictionary<Guid, IntPtr>();
			// we need to ensure that QueryInterface, AddRef and Release are implemented,
			// so we manually insert nsISupports into the map
			iComInterfaces.Insert(0, typeof(XpcomInterop.nsISupports));

			// construct the vtables
			foreach (var iface in iComInterfaces)
			{
				// nsISupports gets only the three shared entries; for other interfaces slot 3 + i
				// follows GetMethods order, so a two-method interface gets a five-slot table.
				MethodInfo[] ifaceMethods = iface == typeof(XpcomInterop.nsISupports) ? new MethodInfo[0] : iface.GetMethods();
				var pVtableOfIface = (IntPtr*)Marshal.AllocCoTaskMem(IntPtr.Size * (ifaceMethods.Length + 3));
				pVtableOfIface[0] = ManagedQueryInterfacePtr;
				pVtableOfIface[1] = ManagedAddRefPtr;
				pVtableOfIface[2] = ManagedReleasePtr;
				if (iface == typeof(XpcomInterop.nsISupports))
				{
					vtableMap.Add(iface.GUID, (IntPtr)pVtableOfIface);
					continue; // skip to next interface; nsISupports doesn't directly define methods
				}
				for (int i = 0; i < ifaceMethods.Length; i++)
				{
					var xpcomMethod = xpcomMethods[ifaceMethods[i]];
					Type delType = xpcomMethod.DefineDelegateType(module, xpcomMethod.Name + ":Delegate");
					// Name plus parameter types selects the thunk, since overloads in one
					// interface share a generated name.
					Delegate del = Thunks.FindMembers(MemberTypes.Method, BindingFlags.Public | BindingFlags.Static, delegate(MemberInfo member, object f)
					{
						return member.Name == xpcomMethod.Name && ((MethodInfo)member).GetParameters().Select(delegate(ParameterInfo p) { return p.ParameterType; }).SequenceEqual(xpcomMethod.Parameters.Select(delegate(XpcomParameter p) { return p.ParameterType; }));
					}, null).OfType<MethodInfo>().First().CreateDelegate(delType);

					// the delegate is kept alive while native code holds its function pointer
					pVtableOfIface[3 + i] = Marshal.GetFunctionPointerForDelegate(ReferenceForever(del));
				}
				vtableMap.Add(iface.GUID, (IntPtr)pVtableOfIface);
			}
			return vtableMap;
		}

		/// <summary>
		/// Nothing is removed, so each registered delegate and the function pointer taken from it
		/// stay valid for the life of the process.
		/// </summary>
		private static Delegate ReferenceForever(Delegate d)
		{
			if (StrongReferences == null)
			{
				StrongReferences = new List<Delegate>();
			}
			StrongReferences.Add(d);
			return d;
		}

		/// <summary>
		/// The object is recovered from the block's GCHandle and its type's cached map answers the
		/// GUID, producing a new block rather than adding a reference to this one; the map exists
		/// because blocks are made only after it is built.
		/// </summary>
		private static unsafe int ManagedQueryInterface(IntPtr pUnk, ref Guid iid, out IntPtr ppv)
		{
			GCHandle gch = GCHandle.FromIntPtr(((IntPtr*)pUnk)[1]);
			object instance = gch.Target;

			Dictionary<Guid, IntPtr> vtableMap;
			IntPtr vtable;
			if (VTableMap.TryGetValue(instance.GetType(), out vtableMap) && vtableMap.TryGetValue(iid, out vtable))
			{
				ppv = AllocInterfacePointer(instance, vtable);
				return NS_OK;
			}
			ppv = IntPtr.Zero;
			return NS_NOINTERFACE;
		}

		private static unsafe int ManagedAddRef(IntPtr pUnk)
		{
			// The count is read as an int at the start of slot 2, where AllocInterfacePointer
			// stored 1.
			int* refCountPtr = (int*)((IntPtr*)pUnk + 2);
			return ++(*refCountPtr);
		}

		private static unsafe int ManagedRelease(IntPtr pUnk)
		{
			int* refCountPtr = (int*)((IntPtr*)pUnk + 2);
			int refCount = --(*refCountPtr);
			// At zero the GCHandle is freed so the object can be collected, and the block is
			// released; the shared vtable stays for other blocks.
			if (refCount == 0)
			{
				GCHandle gch = GCHandle.FromIntPtr(((IntPtr*)pUnk)[1]);
				gch.Free();
				Marshal.FreeCoTaskMem(pUnk);
			}
			return refCount;
		}
	}
}
