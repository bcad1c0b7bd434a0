// Stand-in for the Remote Registry service of the SQL Server machine, which Mono cannot reach
// (its RegistryKey.OpenRemoteBaseKey throws NotImplementedException). Once enabled, every registry
// call goes through this proxy over Mono's registry back end: OpenRemoteBaseKey for a name of this
// machine (localhost, its host name, a loopback address) opens this machine's registry, where the
// SQL Server stand-in records its instances; for any other name it fails as an unreachable machine
// does. Every other call goes on as Mono does it.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Microsoft.Win32;

public sealed class RemoteRegistry : RealProxy
{
	readonly object registryApi;

	RemoteRegistry(Type type, object registryApi) : base(type)
	{
		this.registryApi = registryApi;
	}

	public static void Enable()
	{
		FieldInfo field = typeof(RegistryKey).GetField("RegistryApi", BindingFlags.NonPublic | BindingFlags.Static);
		if (!RemotingServices.IsTransparentProxy(field.GetValue(null)))
			field.SetValue(null, new RemoteRegistry(field.FieldType, field.GetValue(null)).GetTransparentProxy());
	}

	public override IMessage Invoke(IMessage message)
	{
		IMethodCallMessage call = (IMethodCallMessage)message;
		try
		{
			object result = call.MethodName == "OpenRemoteBaseKey"
				? OpenRemoteBaseKey((RegistryHive)call.Args[0], (string)call.Args[1])
				: call.MethodBase.Invoke(registryApi, call.Args);
			return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
		}
		catch (TargetInvocationException e)
		{
			return new ReturnMessage(e.InnerException, call);
		}
		catch (Exception e)
		{
			return new ReturnMessage(e, call);
		}
	}

	static RegistryKey OpenRemoteBaseKey(RegistryHive hive, string machineName)
	{
		IPAddress address;
		if (!machineName.Equals("localhost", StringComparison.OrdinalIgnoreCase)
			&& !machineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
			&& !(IPAddress.TryParse(machineName, out address) && IPAddress.IsLoopback(address)))
			throw new IOException("The network path was not found.");
		return RegistryKey.OpenBaseKey(hive, RegistryView.Default);
	}
}
