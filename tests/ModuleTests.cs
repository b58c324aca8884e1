/*
 * Tests drive Module1's process-wide load state and several of its helpers. One test checks that
 * touching Module1 leaves the module loaded with two locks and one load. Another checks that
 * process exit runs the app-domain exit list and then the process list, each from its last entry
 * to its first, that a second exit adds nothing, and that a manual load restores the loaded state.
 * The remaining tests cover gating by load reason, turning a method token into a callable pointer,
 * and the runtime presence check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

// The module's state is process-wide, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleTests
{
	private static readonly List<string> calls = new List<string>();

	private static void AppFirst() => calls.Add("app first");

	private static void AppLast() => calls.Add("app last");

	private static void ProcessFirst() => calls.Add("process first");

	private static void ProcessLast() => calls.Add("process last");

	/// <summary>
	/// Each exit list's end is kept encoded, so it is decoded to find the free slot. The encoded
	/// entry goes into that slot, and the end moves one slot on and is encoded again. For example,
	/// an end that decodes to slot s stores the entry at s and leaves the end encoding s + 1.
	/// </summary>
	private static void Append(ref delegate*<void>* end, delegate*<void> entry)
	{
		delegate*<void>* slot = (delegate*<void>*)Module1.DecodePointer(end);
		*slot = (delegate*<void>)Module1.EncodePointer(entry);
		end = (delegate*<void>*)Module1.EncodePointer(slot + 1);
	}

	/// <summary>
	/// This is the loaded state: native startup cannot run again, both exit lists exist, there are
	/// two locks and there is one load.
	/// </summary>
	private static void AssertLoaded()
	{
		Assert.True(Module1.IsModuleLoaded());
		Assert.False(Module1.CanRunNativeStartup());
		Assert.True(Module1.__onexitbegin_m != null);
		Assert.True(Module1.__onexitbegin_app_domain != null);
		Assert.Equal(2, Module1.LockCount);
		Assert.Equal(1, Module1.LoadCount);
	}

	[Fact]
	public void TouchingModule1StartsTheModule()
	{
		AssertLoaded();
	}

	[Fact]
	public void ProcessExitRunsBothListsLastFirstOnceAndTheModuleStartsAgain()
	{
		calls.Clear();
		Append(ref Module1.__onexitend_app_domain, &AppFirst);
		// The null entry adds no call, so the expected order below holds four names, not five.
		Append(ref Module1.__onexitend_app_domain, null);
		Append(ref Module1.__onexitend_app_domain, &AppLast);
		Append(ref Module1.__onexitend_m, &ProcessFirst);
		Append(ref Module1.__onexitend_m, &ProcessLast);

		// The app-domain list runs before the process list, and each runs newest first: "app last"
		// comes before "app first".
		Module1.OnProcessExit(null, EventArgs.Empty);
		Assert.Equal(new[] { "app last", "app first", "process last", "process first" }, calls);
		Assert.Equal(0, Module1.LoadCount);
		Assert.Equal(0, Module1.LockCount);
		Assert.False(Module1.HasManagedInstance());
		Assert.True(Module1.__onexitbegin_m == null && Module1.__onexitend_m == null && Module1.__exit_list_size_m == 0);
		Assert.True(Module1.__onexitbegin_app_domain == null && Module1.__exit_list_size_app_domain == 0);
		Assert.True(Module1.CanRunNativeStartup());

		// After the first exit has reset everything, a second exit runs no handler, so the count
		// stays at four.
		Module1.OnProcessExit(null, EventArgs.Empty);
		Assert.Equal(4, calls.Count);
		Assert.Equal(0, Module1.LoadCount);

		// This reloads the module by hand. The context handle is released in the finally block
		// whether LoadNativeModule throws or not.
		CrtImplementationDetails.LanguageSupport languageSupport;
		Module1.AllocModuleContextHandle(&languageSupport);
		try
		{
			Module1.LoadNativeModule(&languageSupport);
		}
		finally
		{
			Module1.ReleaseModuleContextHandle(&languageSupport);
		}
		AssertLoaded();
	}

	[Fact]
	public void ManagedCodeIsRefusedOnlyForReasonsZeroAndOne()
	{
		try
		{
			foreach (uint reason in new uint[] { 0, 1, 2, uint.MaxValue })
			{
				Module1.__scrt_native_dllmain_reason = reason;
				// With "reason > 1", reasons 0 and 1 are refused while 2 and uint.MaxValue are
				// allowed.
				Assert.Equal(reason > 1, Module1.__scrt_is_safe_for_managed_code());
			}
		}
		finally
		{
			// The field is process-wide, so it is reset for the tests that follow.
			Module1.__scrt_native_dllmain_reason = uint.MaxValue;
		}
	}

	[Fact]
	public void ResolveMethodPointerRunsTheMethodOfAToken()
	{
		// The method's metadata token is passed in place of a pointer value, and
		// ResolveMethodPointer turns it into the method itself. Calling the result returns true
		// because the module is already loaded.
		int token = typeof(Module1).GetMethod(nameof(Module1.IsModuleLoaded), BindingFlags.NonPublic | BindingFlags.Static).MetadataToken;
		delegate*<void*> pointer = Module1.ResolveMethodPointer((delegate*<void*>)(void*)token);
		Assert.True(((delegate*<bool>)pointer)());
	}

	[Fact]
	public void DotnetCorePresenceCheckFailsWithoutWpf()
	{
		// The test host has no WPF, so the check throws for an assembly whose name begins
		// "PresentationCore,".
		FileNotFoundException exception = Assert.Throws<FileNotFoundException>(Module1.DotnetCorePresenceCheck);
		Assert.StartsWith("PresentationCore,", exception.FileName);
	}
}
