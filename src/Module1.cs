/*
 * Runs the module's startup on first touch and the matching teardown at process exit, and links a
 * native plugin object to managed objects. The static constructor calls LoadNativeModule, which
 * counts the load and runs InitializeModule. InitializeModule resets the flags, builds the
 * app-domain exit list, runs RunNativeStartup and registers OnProcessExit. On exit, OnProcessExit
 * runs the app-domain list and, for the last load, RunShutdown, which runs the process list and
 * _cexit. Each exit list holds one count on a lock kept as a GCHandle to an object. Native slots
 * hold GCHandle values, handled by Alloc, Set, Get and Release helpers that must be called in that
 * order.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Media;
using aimp_dotnet_sdk;

[SecurityCritical]
internal partial class Module1
{
	/// <summary>
	/// Set to 1 by Interlocked.Exchange in OnProcessExit, so a later exit event returns early.
	/// InitializeModule resets it to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int ShutdownInProgress;

	/// <summary>
	/// Set to Started before InitializeDefaultAppDomain and to Finished after it, so a throw during
	/// native startup leaves it at Started.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress StartupProgress;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress UnloadProgress;

	/// <summary>
	/// Set to 1 only after RegisterUnloadEvents returns. OnProcessExit does nothing while it is 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int UnloadEventsRegistered;

	[FixedAddressValueType]
	internal static bool LoadFailed;

	/// <summary>
	/// Brackets RegisterUnloadEvents the same way StartupProgress brackets native startup.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress RegistrationProgress;

	/// <summary>
	/// RunShutdown sets this to Started and then Finished, so it stays at Started if
	/// ExitNativeRuntime throws.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress ShutdownProgress;

	/// <summary>
	/// Number of holders of the lock object. AcquireLockCount resets it to 0 whenever no lock
	/// object exists, then adds one.
	/// </summary>
	[FixedAddressValueType]
	internal static int LockCount;

	/// <summary>
	/// Raw value of the GCHandle to the lock object, or null while no lock object is held.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* ManagedInstanceHandle;

	/// <summary>
	/// One past the last entry of the app-domain exit list, stored encoded. Right after
	/// _initatexit_app_domain it equals begin, so RunExitList then calls nothing.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Set to 32 by _initatexit_app_domain, which is the number of 8-byte pointers in its 256-byte
	/// block.
	/// </summary>
	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;

	/// <summary>
	/// Start of the app-domain exit list, stored encoded through EncodePointer. It is null until
	/// _initatexit_app_domain allocates the list, and RunExitList returns it to null.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// The process exit list, set by _initatexit_m and stored like the app-domain list.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_m;

	/// <summary>
	/// End of the process exit list, encoded from the same pointer as begin. RunExitList walks
	/// backwards from here.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_m;

	/// <summary>
	/// Set to 32 by _initatexit_m, matching the 256 bytes it allocates at 8 bytes per entry.
	/// </summary>
	[FixedAddressValueType]
	internal static ulong __exit_list_size_m;

	/// <summary>
	/// NativeInitialized: this module started the native part. NativeRuntimeStarted: the native C
	/// runtime is in use, so _cexit runs at exit. LoadCount counts live loads.
	/// </summary>
	[FixedAddressValueType]
	internal static bool PerProcessInitialized;

	[FixedAddressValueType]
	internal static bool NativeInitialized;

	[FixedAddressValueType]
	internal static bool NativeRuntimeStarted;

	/// <summary>
	/// Set only as the last step of InitializeModule, so it is true only when every load step
	/// finished. IsModuleLoaded returns it.
	/// </summary>
	[FixedAddressValueType]
	internal static bool ModuleLoaded;

	[FixedAddressValueType]
	internal static int LoadCount;

	/// <summary>
	/// uint.MaxValue while no native entry is under way, so managed code is safe.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

	/// <summary>
	/// Guards the native branch of RunNativeStartup together with NativeInitialized.
	/// ExitNativeRuntime returns it to uninitialized after _cexit, so startup can run again.
	/// </summary>
	[FixedAddressValueType]
	internal static __scrt_native_startup_state __scrt_current_native_startup_state;

	internal enum __scrt_native_startup_state
	{
		uninitialized,
		initialized
	}

	/// <summary>
	/// Reverses EncodePointer. The list bounds and each list entry pass through it before use.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	public unsafe static extern void* DecodePointer(void* _Ptr);

	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	public unsafe static extern void* EncodePointer(void* _Ptr);

	/// <summary>
	/// Bound to the C runtime's free, so it must only receive blocks from AllocateMemory, which is
	/// bound to malloc.
	/// </summary>
	[DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free", SetLastError = true)]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void delete(void* block);

	/// <summary>
	/// Returns null when malloc fails, and CreateManagedPluginInstance passes that null back to its
	/// caller.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc", SetLastError = true)]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal unsafe static extern void* AllocateMemory(ulong size);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void DeleteSized(void* block, ulong size);

	[DllImport("USER32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SendMessageA", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern long SendMessageA(HWND__* hWnd, uint Msg, ulong wParam, long lParam);

	[DllImport("USER32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FindWindowA", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern HWND__* FindWindowA(sbyte* lpClassName, sbyte* lpWindowName);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* _getFiberPtrId();

	/// <summary>
	/// Called only from ExitNativeRuntime, and only while NativeRuntimeStarted is set.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_cexit", SetLastError = true)]
	internal static extern void _cexit();

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Sleep", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint dwMilliseconds);

	[DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "abort", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void abort();

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal unsafe static extern void __security_init_cookie();

	[DllImport("VCRUNTIME140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__FrameUnwindFilter", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* pExceptionPointers);

	/// <summary>
	/// Builds a WPF Color from fixed RGB values and writes its text form to the console. Nothing
	/// else reads the result.
	/// </summary>
	[DebuggerStepThrough]
	internal static void DotnetCorePresenceCheck()
	{
		Color color = Color.FromRgb(238, 0, 0);
		Console.WriteLine(color.ToString());
	}

	/// <summary>
	/// Allocates 32 bytes for the native plugin and passes them to ConstructPlugin. If that throws,
	/// the finally frees the block. A failed allocation returns null and there is nothing to free.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static IAIMPPlugin* CreateManagedPluginInstance()
	{
		Plugin* plugin = (Plugin*)AllocateMemory((ulong)sizeof(Plugin));
		bool constructed = false;
		try
		{
			if (plugin != null)
			{
				Plugin* result = ConstructPlugin(plugin);
				// Set only after ConstructPlugin returns, so an exception thrown inside
				// ConstructPlugin leaves it false and the finally frees the block.
				constructed = true;
				return (IAIMPPlugin*)result;
			}
			constructed = true;
			return null;
		}
		finally
		{
			if (!constructed)
			{
				delete(plugin);
			}
		}
	}

	/// <summary>
	/// Returns the same negative value, a failing HRESULT, for every interface id and never writes
	/// ppvObject.
	/// </summary>
	internal unsafe static int QueryNativeObject(NativeRegion* self, _GUID* riid, void** ppvObject)
	{
		return -2147467263;
	}

	/// <summary>
	/// The slot must hold a live handle from AllocOptionsDialogFrameHandle. Its 8-byte value is
	/// read back as a GCHandle and retargeted at x, and no new handle is made.
	/// </summary>
	[DebuggerHidden]
	[SecurityCritical]
	internal unsafe static NativeAnchor* BindOptionsDialogFrame(NativeAnchor* handle, aimp_dotnet_sdk.optionsDialog.IOptionsDialogFrame x)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = x;
		return handle;
	}

	/// <summary>
	/// Frees the handle and zeroes the slot. After this the slot needs a new Alloc before Set or
	/// Get can use it.
	/// </summary>
	[SecurityCritical]
	[DebuggerHidden]
	internal unsafe static void ReleaseOptionsDialogFrame(NativeAnchor* handle)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)handle = 0L;
	}

	/// <summary>
	/// Allocates a GCHandle with no target and writes its value into the slot's first 8 bytes. Get
	/// returns null until Set runs.
	/// </summary>
	[DebuggerHidden]
	[SecuritySafeCritical]
	internal unsafe static NativeAnchor* AllocOptionsDialogFrameHandle(NativeAnchor* handle)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)handle = (long)intPtr;
		return handle;
	}

	/// <summary>
	/// Same fixed failing result as QueryNativeObject. ppvObject is left untouched.
	/// </summary>
	internal unsafe static int QueryNativeHandler(NativeSlot* self, _GUID* riid, void** ppvObject)
	{
		return -2147467263;
	}

	/// <summary>
	/// Ignores every notification and its data.
	/// </summary>
	internal unsafe static void OnPluginNotify(Plugin* self, int NotifyID, IUnknown* Data)
	{
	}

	/// <summary>
	/// The plugin keeps the managed plugin's slot at byte 16 and the core's slot at byte 24, after
	/// a 16-byte header.
	/// </summary>
	[SecurityCritical]
	internal unsafe static Plugin* ConstructPlugin(Plugin* self)
	{
		// Both slots get handles with no target here. OnPluginInitialize later points the core
		// slot at an AimpCore.
		AllocPluginHandle((NativeCookie*)((byte*)self + 16));
		AllocAimpCoreHandle((NativeTicket*)((byte*)self + 24));
		return self;
	}

	/// <summary>
	/// Wraps core in a new AimpCore, whose constructor also overwrites AimpCore's static core
	/// pointer, and points the byte-24 slot at it. Returns 0.
	/// </summary>
	[SecurityCritical]
	internal unsafe static int OnPluginInitialize(Plugin* self, IAIMPCore* core)
	{
		SetAimpCoreOnHandle((NativeTicket*)((byte*)self + 24), new AimpCore(core));
		return 0;
	}

	[SecurityCritical]
	internal unsafe static int OnPluginFinalize(Plugin* self)
	{
		// The AimpCore is read before ReleaseAimpCoreHandle zeroes the slot, and it is disposed
		// before both handles are freed.
		NativeTicket* coreHandle = (NativeTicket*)((byte*)self + 24);
		// The null-conditional covers a slot whose target was never set, as when
		// OnPluginInitialize did not run.
		GetAimpCoreFromHandle(coreHandle)?.Dispose();
		ReleaseAimpCoreHandle(coreHandle);
		ReleasePluginHandle((NativeCookie*)((byte*)self + 16));
		return 0;
	}

	/// <summary>
	/// Returns null while the handle has no target. The cast throws if the target is not an
	/// AimpCore.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static AimpCore GetAimpCoreFromHandle(NativeTicket* handle)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (AimpCore)gCHandle.Target;
	}

	[SecurityCritical]
	[DebuggerHidden]
	internal unsafe static NativeTicket* SetAimpCoreOnHandle(NativeTicket* handle, AimpCore x)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = x;
		return handle;
	}

	/// <summary>
	/// Frees the core handle and zeroes the slot. Call it only after any GetAimpCoreFromHandle that
	/// is still needed.
	/// </summary>
	[SecurityCritical]
	[DebuggerHidden]
	internal unsafe static void ReleaseAimpCoreHandle(NativeTicket* handle)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)handle = 0L;
	}

	[DebuggerHidden]
	[SecuritySafeCritical]
	internal unsafe static NativeTicket* AllocAimpCoreHandle(NativeTicket* handle)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)handle = (long)intPtr;
		return handle;
	}

	/// <summary>
	/// Returns null until SetPluginOnHandle has targeted the slot.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static IPlugin GetPluginFromHandle(NativeCookie* handle)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (IPlugin)gCHandle.Target;
	}

	[DebuggerHidden]
	[SecurityCritical]
	internal unsafe static NativeCookie* SetPluginOnHandle(NativeCookie* handle, IPlugin x)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = x;
		return handle;
	}

	[SecurityCritical]
	[DebuggerHidden]
	internal unsafe static void ReleasePluginHandle(NativeCookie* handle)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)handle = 0L;
	}

	[SecuritySafeCritical]
	[DebuggerHidden]
	internal unsafe static NativeCookie* AllocPluginHandle(NativeCookie* handle)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)handle = (long)intPtr;
		return handle;
	}

	/// <summary>
	/// Same fixed failing result as QueryNativeObject.
	/// </summary>
	internal unsafe static int QueryNativeCallback(NativeTuple* self, _GUID* riid, void** ppvObject)
	{
		return -2147467263;
	}

	/// <summary>
	/// Same fixed failing result as QueryNativeObject.
	/// </summary>
	internal unsafe static int QueryNativeFactory(NativeSpan* self, _GUID* riid, void** ppvObject)
	{
		return -2147467263;
	}

	/// <summary>
	/// Same fixed failing result as QueryNativeObject.
	/// </summary>
	internal unsafe static int QueryNativeService(NativeCell* self, _GUID* riid, void** ppvObject)
	{
		return -2147467263;
	}

	[SecuritySafeCritical]
	internal unsafe static aimp_dotnet_sdk.optionsDialog.IOptionsDialogFrame GetOptionsDialogFrame(NativeAnchor* handle)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (aimp_dotnet_sdk.optionsDialog.IOptionsDialogFrame)gCHandle.Target;
	}

	/// <summary>
	/// Task slot read: null until SetTaskOnHandle runs, and the cast throws for a target of another
	/// type.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static aimp_dotnet_sdk.threading.ITask GetTaskFromHandle(NativeMarker* handle)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (aimp_dotnet_sdk.threading.ITask)gCHandle.Target;
	}

	[SecurityCritical]
	[DebuggerHidden]
	internal unsafe static NativeMarker* SetTaskOnHandle(NativeMarker* handle, aimp_dotnet_sdk.threading.ITask x)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = x;
		return handle;
	}

	[SecurityCritical]
	[DebuggerHidden]
	internal unsafe static void ReleaseTaskHandle(NativeMarker* handle)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)handle = 0L;
	}

	/// <summary>
	/// Same Alloc, Set, Get and Release pattern as the other slots, used for a task object.
	/// </summary>
	[DebuggerHidden]
	[SecuritySafeCritical]
	internal unsafe static NativeMarker* AllocTaskHandle(NativeMarker* handle)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)handle = (long)intPtr;
		return handle;
	}

	/// <summary>
	/// Same fixed failing result as QueryNativeObject.
	/// </summary>
	internal unsafe static int QueryNativeCommand(NativeFrame* self, _GUID* riid, void** ppvObject)
	{
		return -2147467263;
	}

	/// <summary>
	/// Always throws. The exception carries both the load error and the error raised while cleaning
	/// up after it.
	/// </summary>
	internal static void ThrowNestedLoadException(Exception innerException, Exception nestedException)
	{
		throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowLoadException(string errorMessage)
	{
		throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
	}

	internal static void ThrowLoadExceptionWithInner(string errorMessage, Exception innerException)
	{
		throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
	}

	/// <summary>
	/// Adds the handler to the module uninitializer. RegisterUnloadEvents passes OnProcessExit
	/// here.
	/// </summary>
	internal static void RegisterUnloadHandler(EventHandler handler)
	{
		CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	/// <summary>
	/// Returns false while the recorded reason is 0 or 1. Any other value, including the initial
	/// uint.MaxValue, gives true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		switch (__scrt_native_dllmain_reason)
		{
		default:
			return true;
		case 0u:
		case 1u:
			return false;
		}
	}

	/// <summary>
	/// Ignores cookie, boxes int.MaxValue and keeps it alive, then returns 0.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static int KeepCookieAlive(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	/// <summary>
	/// True while either branch of RunNativeStartup still has work. Because HasPerProcess and
	/// HasNative both return true, it turns false once PerProcessInitialized is set and either
	/// NativeInitialized is set or the startup state is initialized.
	/// </summary>
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CanRunNativeStartup()
	{
		return (HasPerProcess() && !PerProcessInitialized) || (HasNative() && !NativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
	}

	/// <summary>
	/// The module has a per-process part, its process exit list.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasPerProcess()
	{
		return true;
	}

	/// <summary>
	/// The module has a native part, its C runtime.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasNative()
	{
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsModuleLoaded()
	{
		return ModuleLoaded;
	}

	internal static void ResetUnloadEventsRegistered()
	{
		UnloadEventsRegistered = 0;
	}

	internal static void ResetShutdownInProgress()
	{
		ShutdownInProgress = 0;
	}

	internal static void ResetLoadFailed()
	{
		LoadFailed = false;
	}

	internal static void ResetRegistrationProgress()
	{
		RegistrationProgress = CrtImplementationDetails.Progress.NotStarted;
	}

	internal static void ResetStartupProgress()
	{
		StartupProgress = CrtImplementationDetails.Progress.NotStarted;
	}

	internal static void ResetShutdownProgress()
	{
		ShutdownProgress = CrtImplementationDetails.Progress.NotStarted;
	}

	internal static void ResetUnloadProgress()
	{
		UnloadProgress = CrtImplementationDetails.Progress.NotStarted;
	}

	/// <summary>
	/// Stores the startup message first, so a throw from RunNativeStartup is reported with this
	/// text by LoadNativeModule's catch.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static void InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* self)
	{
		SetErrorMessage((NativeToken*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		RunNativeStartup();
	}

	/// <summary>
	/// Each branch sets its flags after its work. A second call therefore returns at the first
	/// check, and a branch that throws can be retried.
	/// </summary>
	[SecurityCritical]
	internal static void RunNativeStartup()
	{
		if (!CanRunNativeStartup())
		{
			return;
		}
		if (HasPerProcess() && !PerProcessInitialized)
		{
			// Takes one lock count through TryAcquireLock. RunExitList releases it when
			// _exit_callback runs this list.
			_initatexit_m();
			PerProcessInitialized = true;
		}
		if (HasNative() && !NativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized)
		{
			__scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
			NativeRuntimeStarted = true;
			NativeInitialized = true;
		}
	}

	/// <summary>
	/// Replaces the error message so a failure in registration is reported with its own text.
	/// </summary>
	[DebuggerHidden]
	[SecurityCritical]
	internal unsafe static void RegisterUnloadEvents(CrtImplementationDetails.LanguageSupport* self)
	{
		SetErrorMessage((NativeToken*)self, "The C++ module failed to load during registration for the unload events.\n");
		RegisterUnloadHandler(OnProcessExit);
	}

	[SecurityCritical]
	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Runs the app-domain list. OnProcessExit and HandleLoadCleanupFailure call it for every
	/// unload, not only the last.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void _app_exit_callback()
	{
		RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
	}

	/// <summary>
	/// Runs the process list. It is reached only through ExitNativeRuntime, so only when the load
	/// count falls to zero.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void _exit_callback()
	{
		RunExitList(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size_m);
	}

	/// <summary>
	/// Calls the entries of a set list from the last to the first, skipping null ones, then frees
	/// the list and releases the lock its _initatexit_* took. An unset list is left alone.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end, ref ulong size)
	{
		if (begin == null)
		{
			return;
		}
		delegate*<void>* first = (delegate*<void>*)DecodePointer(begin);
		delegate*<void>* last = (delegate*<void>*)DecodePointer(end);
		// last starts one past the final entry and is decremented before the test. With begin
		// equal to end the loop runs zero times, and with two entries it calls index 1, then index
		// 0.
		while (--last >= first)
		{
			delegate*<void> entry = (delegate*<void>)DecodePointer(*last);
			if (entry != null)
			{
				entry();
			}
		}
		// After freeing, the three refs are cleared, so a second call returns at the null check
		// and frees nothing twice.
		Marshal.FreeHGlobal((IntPtr)first);
		begin = null;
		end = null;
		size = 0uL;
		// Matches the TryAcquireLock made by _initatexit_m or _initatexit_app_domain. When the
		// count reaches 0, the lock object is freed.
		ReleaseLock();
	}

	[SecurityCritical]
	internal unsafe static void RunShutdown()
	{
		ShutdownProgress = CrtImplementationDetails.Progress.Started;
		ExitNativeRuntime(null);
		ShutdownProgress = CrtImplementationDetails.Progress.Finished;
	}

	/// <summary>
	/// _exit_callback runs before any flag is cleared. _cexit and the state reset happen only when
	/// NativeRuntimeStarted is set, so a second call skips them. Always returns 0.
	/// </summary>
	[SecurityCritical]
	internal unsafe static int ExitNativeRuntime(void* cookie)
	{
		_exit_callback();
		PerProcessInitialized = false;
		if (NativeRuntimeStarted)
		{
			_cexit();
			__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
			NativeRuntimeStarted = false;
		}
		NativeInitialized = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal static void OnProcessExit(object sender, EventArgs e)
	{
		// Returns if registration never finished or another call already set ShutdownInProgress.
		// The Exchange lets one caller through until InitializeModule resets the flag.
		if (UnloadEventsRegistered == 0 || Interlocked.Exchange(ref ShutdownInProgress, 1) != 0)
		{
			return;
		}
		// The decrement is read before the callback so that only the call that takes LoadCount to
		// zero runs RunShutdown. The app exit callback runs either way.
		bool lastLoad = Interlocked.Decrement(ref LoadCount) == 0;
		RunAppExitCallback();
		if (lastLoad)
		{
			RunShutdown();
		}
	}

	/// <summary>
	/// Undoes the LoadCount increment from LoadNativeModule. A failure here is rethrown as a nested
	/// load exception that carries the original error. That throw also replaces the ordinary load
	/// exception the caller would raise next.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerHidden]
	[SecurityCritical]
	internal unsafe static void HandleLoadCleanupFailure(CrtImplementationDetails.LanguageSupport* self, Exception innerException)
	{
		try
		{
			bool lastLoad = Interlocked.Decrement(ref LoadCount) == 0;
			RunAppExitCallback();
			if (lastLoad)
			{
				RunShutdown();
			}
		}
		catch (Exception nestedException)
		{
			ThrowNestedLoadException(innerException, nestedException);
		}
	}

	/// <summary>
	/// The first 8 bytes of LanguageSupport serve as the error message slot, so this only allocates
	/// that handle.
	/// </summary>
	[SecurityCritical]
	internal unsafe static CrtImplementationDetails.LanguageSupport* AllocModuleContextHandle(CrtImplementationDetails.LanguageSupport* self)
	{
		AllocErrorMessageHandle((NativeToken*)self);
		return self;
	}

	/// <summary>
	/// Frees the error message handle. Its text must be read before this runs.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void ReleaseModuleContextHandle(CrtImplementationDetails.LanguageSupport* self)
	{
		ReleaseErrorMessage((NativeToken*)self);
	}

	/// <summary>
	/// The module's start, run on its first touch.
	/// </summary>
	[SecuritySafeCritical]
	unsafe static Module1()
	{
		// Stack value that holds the error message handle. It lives only for this constructor.
		CrtImplementationDetails.LanguageSupport languageSupport;
		AllocModuleContextHandle(&languageSupport);
		try
		{
			LoadNativeModule(&languageSupport);
		}
		finally
		{
			// Runs even when LoadNativeModule throws. By then ThrowLoadExceptionWithInner has
			// already read the message, so freeing the handle here loses nothing.
			ReleaseModuleContextHandle(&languageSupport);
		}
	}

	/// <summary>
	/// The order matters: flags reset, app-domain list built, native startup, then OnProcessExit
	/// registered. A throw at any step leaves later flags unset, its progress field at Started and
	/// ModuleLoaded false.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void InitializeModule(CrtImplementationDetails.LanguageSupport* self)
	{
		ResetUnloadEventsRegistered();
		ResetShutdownInProgress();
		ResetLoadFailed();
		ResetRegistrationProgress();
		ResetStartupProgress();
		ResetShutdownProgress();
		ResetUnloadProgress();
		_initatexit_app_domain();
		StartupProgress = CrtImplementationDetails.Progress.Started;
		InitializeDefaultAppDomain(self);
		StartupProgress = CrtImplementationDetails.Progress.Finished;
		RegistrationProgress = CrtImplementationDetails.Progress.Started;
		RegisterUnloadEvents(self);
		// Set only after the handler is registered, so OnProcessExit acts only when registration
		// completed.
		UnloadEventsRegistered = 1;
		RegistrationProgress = CrtImplementationDetails.Progress.Finished;
		ModuleLoaded = true;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DebuggerHidden]
	internal unsafe static void LoadNativeModule(CrtImplementationDetails.LanguageSupport* self)
	{
		// Tells the catch whether LoadCount was raised, so the count is lowered only when it went
		// up.
		bool loadCounted = false;
		try
		{
			// The message is stored before InitializeModule runs so that a failure reports it. The
			// catch reads whatever text is in the slot at that moment.
			SetErrorMessage((NativeToken*)self, "The C++ module failed to load.\n");
			// The empty try with the increment in its finally keeps the count and the flag
			// together, since a thread abort is not delivered inside a finally block.
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref LoadCount);
				loadCounted = true;
			}
			InitializeModule(self);
		}
		catch (Exception innerException)
		{
			if (loadCounted)
			{
				HandleLoadCleanupFailure(self, innerException);
			}
			ThrowLoadExceptionWithInner(GetErrorMessage((NativeToken*)self), innerException);
		}
	}

	/// <summary>
	/// Returns whichever message the last SetErrorMessage stored, or null if none was set.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static string GetErrorMessage(NativeToken* handle)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (string)gCHandle.Target;
	}

	[DebuggerHidden]
	[SecurityCritical]
	internal unsafe static NativeToken* SetErrorMessage(NativeToken* handle, string x)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = x;
		return handle;
	}

	[DebuggerHidden]
	[SecurityCritical]
	internal unsafe static void ReleaseErrorMessage(NativeToken* handle)
	{
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)handle = 0L;
	}

	[DebuggerHidden]
	[SecuritySafeCritical]
	internal unsafe static NativeToken* AllocErrorMessageHandle(NativeToken* handle)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)handle = (long)intPtr;
		return handle;
	}

	/// <summary>
	/// Returns the lock handle boxed as a GCHandle, or null when none exists. Callers unbox it with
	/// a cast.
	/// </summary>
	[DebuggerHidden]
	[SecurityCritical]
	internal unsafe static ValueType GetManagedInstance()
	{
		if (ManagedInstanceHandle != null)
		{
			return GCHandle.FromIntPtr(new IntPtr(ManagedInstanceHandle));
		}
		return null;
	}

	/// <summary>
	/// Clearing the stored pointer first makes StoreManagedInstance take its allocating branch, so
	/// a new handle is always made.
	/// </summary>
	[SecurityCritical]
	[DebuggerHidden]
	internal unsafe static void SetManagedInstance(object value)
	{
		ManagedInstanceHandle = null;
		StoreManagedInstance(value);
	}

	[DebuggerHidden]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasManagedInstance()
	{
		return GetManagedInstanceTarget() != null;
	}

	/// <summary>
	/// Allocates a handle on the first store, and otherwise retargets the existing one.
	/// </summary>
	[SecurityCritical]
	[DebuggerHidden]
	internal unsafe static void StoreManagedInstance(object value)
	{
		if (ManagedInstanceHandle == null)
		{
			ManagedInstanceHandle = ((IntPtr)GCHandle.Alloc(value)).ToPointer();
			return;
		}
		GCHandle gCHandle = (GCHandle)new IntPtr(ManagedInstanceHandle);
		gCHandle.Target = value;
	}

	[SecurityCritical]
	[DebuggerHidden]
	internal static object GetManagedInstanceTarget()
	{
		ValueType managedInstance = GetManagedInstance();
		if (managedInstance == null)
		{
			return null;
		}
		return ((GCHandle)managedInstance).Target;
	}

	/// <summary>
	/// Requires a live handle. Afterwards GetManagedInstance returns null and HasManagedInstance
	/// returns false.
	/// </summary>
	[SecurityCritical]
	[DebuggerHidden]
	internal unsafe static void FreeManagedInstance()
	{
		((GCHandle)new IntPtr(ManagedInstanceHandle)).Free();
		ManagedInstanceHandle = null;
	}

	/// <summary>
	/// When no lock object exists, a new one is made and the count restarts at 0, so the first
	/// acquire leaves it at 1 and a second leaves it at 2.
	/// </summary>
	[SecurityCritical]
	[DebuggerHidden]
	internal static void AcquireLockCount()
	{
		if (!HasManagedInstance())
		{
			SetManagedInstance(new object());
			LockCount = 0;
		}
		LockCount++;
	}

	/// <summary>
	/// FreeManagedInstance runs only when the count returns to exactly 0. Each TryAcquireLock must be
	/// matched by one ReleaseLock.
	/// </summary>
	[SecurityCritical]
	[DebuggerHidden]
	internal static void DecrementLockCount()
	{
		LockCount--;
		if (LockCount == 0)
		{
			FreeManagedInstance();
		}
	}

	[DebuggerHidden]
	[return: MarshalAs(UnmanagedType.U1)]
	[SecurityCritical]
	internal static bool TryAcquireLock()
	{
		// The count goes up before the check, so each call must be matched by one ReleaseLock,
		// whatever it returns.
		AcquireLockCount();
		return HasManagedInstance();
	}

	[SecurityCritical]
	[DebuggerHidden]
	internal static void ReleaseLock()
	{
		DecrementLockCount();
	}

	[DebuggerHidden]
	[SecurityCritical]
	internal unsafe static int _initatexit_m()
	{
		// Returns 1 after building the list and 0 if the lock could not be taken, in which case
		// the list fields stay unset.
		int result = 0;
		if (TryAcquireLock())
		{
			// 256 bytes from AllocHGlobal. Begin and end are encoded from the same pointer, and
			// RunExitList frees this block with FreeHGlobal.
			__onexitbegin_m = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(256).ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size_m = 32uL;
			result = 1;
		}
		return result;
	}

	[DebuggerHidden]
	[SecurityCritical]
	internal unsafe static int _initatexit_app_domain()
	{
		// Unlike _initatexit_m, this returns 1 whether or not the lock was taken and the list was
		// built.
		if (TryAcquireLock())
		{
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(256).ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32uL;
		}
		return 1;
	}

	/// <summary>
	/// Handle of the module that defines CrtImplementationDetails.ThisModule. ResolveMethodPointer
	/// resolves tokens against it.
	/// </summary>
	[DebuggerHidden]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
	}

	/// <summary>
	/// The pointer value is cast to int and resolved as a metadata token of the module that holds
	/// CrtImplementationDetails.ThisModule.
	/// </summary>
	[SecurityCritical]
	[DebuggerHidden]
	internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetThisModuleHandle();
		RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(IntPtr)methodToken);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
