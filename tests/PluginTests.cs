/*
 * Tests call the plugin's native entry points directly, using a zeroed block as the core in place
 * of a host. They read raw slots of the plugin object at fixed byte offsets to watch the handles
 * that initialize sets and finalize clears. Other tests check that each core service comes back as
 * its own wrapper and is reused on later reads. One checks that an error-message slot reads back
 * its text and fails once released, and another that every Query function returns E_NOTIMPL.
 */
using System;
using System.Runtime.InteropServices;
using aimp_dotnet_sdk;
using aimp_dotnet_sdk.actions;
using aimp_dotnet_sdk.core;
using aimp_dotnet_sdk.gui;
using aimp_dotnet_sdk.menu;
using aimp_dotnet_sdk.messageDispatcher;
using aimp_dotnet_sdk.mui;
using aimp_dotnet_sdk.player;
using aimp_dotnet_sdk.playlists;
using aimp_dotnet_sdk.remote;
using aimp_dotnet_sdk.tagEditor;
using aimp_dotnet_sdk.threading;
using Xunit;

public unsafe class PluginTests
{
	/// <summary>
	/// Byte offset 24 of the plugin object holds the handle that GetAimpCoreFromHandle takes.
	/// </summary>
	private static NativeTicket* CoreSlot(IAIMPPlugin* plugin) => (NativeTicket*)((byte*)plugin + 24);

	/// <summary>
	/// Byte offset 16 holds a value that is nonzero once the plugin is created and zero after
	/// finalize.
	/// </summary>
	private static long PluginSlotValue(IAIMPPlugin* plugin) => *(long*)((byte*)plugin + 16);

	[Fact]
	public void TheHostInitializesAndFinalizesThePlugin()
	{
		IAIMPPlugin* plugin = Module1.CreateManagedPluginInstance();
		IAIMPCore* core = (IAIMPCore*)NativeMemory.AllocZeroed((nuint)sizeof(IAIMPCore));
		try
		{
			Assert.True(plugin != null);
			Assert.NotEqual(0L, PluginSlotValue(plugin));
			// A result of 0 means initialize succeeded, and afterwards the slot at offset 24 leads
			// to an ICore.
			Assert.Equal(0, Module1.OnPluginInitialize((Plugin*)plugin, core));
			Assert.NotNull(Module1.GetAimpCoreFromHandle(CoreSlot(plugin)));
			// The core pointer passed to initialize is what AimpCore.GetAimpCore returns.
			Assert.True(AimpCore.GetAimpCore() == core);

			// Finalize clears both slots, which the next two assertions read.
			Assert.Equal(0, Module1.OnPluginFinalize((Plugin*)plugin));
			Assert.Equal(0L, PluginSlotValue(plugin));
			Assert.Equal(0L, *(long*)CoreSlot(plugin));
		}
		finally
		{
			NativeMemory.Free(core);
			// The plugin object is freed here in the finally block, after its core block.
			Module1.delete(plugin);
		}
	}

	[Fact]
	public void EachServiceIsItsWrapperAndCreatedOnce()
	{
		IAIMPPlugin* plugin = Module1.CreateManagedPluginInstance();
		IAIMPCore* core = (IAIMPCore*)NativeMemory.AllocZeroed((nuint)sizeof(IAIMPCore));
		try
		{
			Module1.OnPluginInitialize((Plugin*)plugin, core);
			ICore services = Module1.GetAimpCoreFromHandle(CoreSlot(plugin));
			(Func<ICore, object> read, Type wrapper)[] expected =
			{
				(c => c.ServiceActionManager, typeof(AimpServiceActionManager)),
				(c => c.ServiceConfig, typeof(AimpServiceConfig)),
				(c => c.ServiceFileTagEditor, typeof(AimpServiceFileTagEditor)),
				(c => c.ServiceShutdown, typeof(AimpServiceShutdown)),
				(c => c.ServiceVersionInfo, typeof(AimpServiceVersionInfo)),
				(c => c.ServiceThreads, typeof(AimpServiceThreads)),
				(c => c.ServiceMenuManager, typeof(AimpServiceMenuManager)),
				(c => c.ServiceMessageDispatcher, typeof(AimpServiceMessageDispatcher)),
				(c => c.ServiceMUI, typeof(AimpServiceMUI)),
				(c => c.ServicePlayer, typeof(AimpServicePlayer)),
				(c => c.ServicePlaylistManager, typeof(AimpServicePlaylistManager)),
				(c => c.ServiceUI, typeof(AimpServiceUI)),
				(c => c.RemoteAPI, typeof(AimpRemoteApi)),
			};
			// Each service is read twice. The first read must be of the matching wrapper type, and
			// the second must be the very same object.
			foreach ((Func<ICore, object> read, Type wrapper) in expected)
			{
				object first = read(services);
				Assert.IsType(wrapper, first);
				Assert.Same(first, read(services));
			}
			// Finalize runs before the core block is freed.
			Module1.OnPluginFinalize((Plugin*)plugin);
		}
		finally
		{
			NativeMemory.Free(core);
			Module1.delete(plugin);
		}
	}

	[Fact]
	public void ASlotReadsBackItsValueAndThrowsAfterRelease()
	{
		// The zeroed long gives the error-message handle its space. After release it is zero
		// again, and reading through it throws InvalidOperationException.
		NativeToken* slot = (NativeToken*)NativeMemory.AllocZeroed((nuint)sizeof(long));
		try
		{
			Module1.AllocErrorMessageHandle(slot);
			Module1.SetErrorMessage(slot, "failed");
			Assert.Equal("failed", Module1.GetErrorMessage(slot));
			Module1.ReleaseErrorMessage(slot);
			Assert.Equal(0L, *(long*)slot);
			Assert.Throws<InvalidOperationException>(() => Module1.GetErrorMessage(slot));
		}
		finally
		{
			NativeMemory.Free(slot);
		}
	}

	[Fact]
	public void QueryNativeFunctionsAreNotImplementedAndLeaveTheObject()
	{
		_GUID riid;
		// This sentinel lets the test see that no Query function wrote to ppvObject.
		void* marker = (void*)0x1234;
		void* ppvObject = marker;
		int[] results =
		{
			Module1.QueryNativeObject(null, &riid, &ppvObject),
			Module1.QueryNativeHandler(null, &riid, &ppvObject),
			Module1.QueryNativeCallback(null, &riid, &ppvObject),
			Module1.QueryNativeFactory(null, &riid, &ppvObject),
			Module1.QueryNativeService(null, &riid, &ppvObject),
			Module1.QueryNativeCommand(null, &riid, &ppvObject),
		};
		// 0x80004001 is E_NOTIMPL. The unchecked cast is needed because the value is above
		// int.MaxValue.
		Assert.All(results, result => Assert.Equal(unchecked((int)0x80004001), result));
		Assert.True(ppvObject == marker);
	}
}
