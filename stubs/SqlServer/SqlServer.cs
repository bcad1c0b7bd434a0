// Stand-in for the SQL Server machine, which these machines lack: a plain server that lets the
// installer's code run. It listens on loopback only, the default instance (MSSQLSERVER) on TCP 1433
// and each named instance on a port of its own, and answers SSRP on UDP 1434 with that port. It
// speaks just enough TDS for SqlClient's login with integrated security (NTLM in SPNEGO): a login
// to a database that it holds succeeds, any other fails with error 4060. It runs no SQL and does
// not check the password, and on start records its instances in this machine's registry as SQL
// Server setup does.
//
//   mono SqlServer.exe <instance>[,<instance>...] <database>[,<database>...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

public static class SqlServer
{
	static string[] databases;

	public static void Main(string[] args)
	{
		string[] instances = args[0].Split(',');
		databases = args[1].Split(',');
		using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Microsoft SQL Server"))
			key.SetValue("InstalledInstances", instances, RegistryValueKind.MultiString);

		var ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		foreach (string instance in instances)
		{
			var listener = new TcpListener(IPAddress.Loopback, instance == "MSSQLSERVER" ? 1433 : 0);
			listener.Start();
			ports[instance] = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(() => Accept(listener)).Start();
			Console.WriteLine("{0} listens on port {1}", instance, ports[instance]);
		}

		// SSRP: a client asks 0x04 <instance name> 0x00 for the port of a named instance.
		var browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
		while (true)
		{
			var client = new IPEndPoint(IPAddress.Any, 0);
			byte[] request = browser.Receive(ref client);
			string name = Encoding.ASCII.GetString(request, 1, Math.Max(0, request.Length - 1)).TrimEnd('\0');
			int port;
			if (request[0] != 0x04 || !ports.TryGetValue(name, out port))
				continue;
			byte[] answer = Encoding.ASCII.GetBytes(string.Format(
				"ServerName;{0};InstanceName;{1};IsClustered;No;Version;10.0.0.0;tcp;{2};;", Environment.MachineName, name, port));
			browser.Send(new byte[] { 0x05, (byte)answer.Length, (byte)(answer.Length >> 8) }.Concat(answer).ToArray(), answer.Length + 3, client);
		}
	}

	static void Accept(TcpListener listener)
	{
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			new Thread(() =>
			{
				try
				{
					using (client)
						Serve(client.GetStream());
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
				}
			}).Start();
		}
	}

	static void Serve(Stream stream)
	{
		// PRELOGIN: answered with the server's version and encryption not supported.
		if (Read(stream) == null)
			return;
		Send(stream, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 2 });

		// LOGIN7: the database name and the SSPI blob are found through its offset table.
		byte[] login = Read(stream);
		string database = Encoding.Unicode.GetString(login, UInt16(login, 68), 2 * UInt16(login, 70));
		byte[] negotiate = Ntlm(login.Skip(UInt16(login, 78)).Take(UInt16(login, 80)).ToArray());

		// The NTLM CHALLENGE grants every flag that the client asked for, plus TARGET_INFO.
		uint flags = BitConverter.ToUInt32(negotiate, 12) & ~2u | 0x00800000;
		byte[] domain = Encoding.Unicode.GetBytes("WORKGROUP");
		byte[] computer = Encoding.Unicode.GetBytes(Environment.MachineName.ToUpperInvariant());
		var targetInfo = new MemoryStream();
		AvPair(targetInfo, 2, domain);
		AvPair(targetInfo, 1, computer);
		AvPair(targetInfo, 0, new byte[0]);
		var challenge = new MemoryStream();
		challenge.Write(Encoding.ASCII.GetBytes("NTLMSSP\0"), 0, 8);
		Write(challenge, BitConverter.GetBytes(2));
		Write(challenge, Field(domain.Length, 56));
		Write(challenge, BitConverter.GetBytes(flags));
		var serverChallenge = new byte[8];
		RandomNumberGenerator.Create().GetBytes(serverChallenge);
		Write(challenge, serverChallenge);
		Write(challenge, new byte[8]);
		Write(challenge, Field((int)targetInfo.Length, 56 + domain.Length));
		Write(challenge, new byte[] { 6, 1, 0xB1, 0x1D, 0, 0, 0, 15 });
		Write(challenge, domain);
		Write(challenge, targetInfo.ToArray());

		// SPNEGO NegTokenResp: accept-incomplete, the NTLMSSP mechanism and the challenge.
		byte[] spnego = Der(0xA1, Der(0x30, Concat(
			Der(0xA0, Der(0x0A, new byte[] { 1 })),
			Der(0xA1, Der(0x06, new byte[] { 0x2B, 6, 1, 4, 1, 0x82, 0x37, 2, 2, 0x0A })),
			Der(0xA2, Der(0x04, challenge.ToArray())))));
		Send(stream, Concat(new byte[] { 0xED, (byte)spnego.Length, (byte)(spnego.Length >> 8) }, spnego));

		// The client's NTLM AUTHENTICATE, accepted as the Windows logon that it stands for.
		if (Read(stream) == null)
			return;
		if (databases.Contains(database, StringComparer.OrdinalIgnoreCase))
		{
			var loginAck = Concat(new byte[] { 1, 0x74, 0, 0, 4 }, BVarChar("Microsoft SQL Server"), new byte[] { 10, 0, 0, 0 });
			var envChange = Concat(new byte[] { 1 }, BVarChar(database), BVarChar("master"));
			Send(stream, Concat(Token(0xAD, loginAck), Token(0xE3, envChange), Done(0)));
		}
		else
		{
			string text = "Cannot open database \"" + database + "\" requested by the login. The login failed.";
			byte[] message = Encoding.Unicode.GetBytes(text);
			var error = Concat(BitConverter.GetBytes(4060), new byte[] { 1, 11 }, BitConverter.GetBytes((ushort)text.Length), message,
				BVarChar(Environment.MachineName), BVarChar(""), BitConverter.GetBytes(1));
			Send(stream, Concat(Token(0xAA, error), Done(2)));
			return;
		}
		// No SQL runs here: every later request is answered with DONE until the client closes.
		while (Read(stream) != null)
			Send(stream, Done(0));
	}

	/// <summary>
	/// One TDS message (its packets joined), or null when the client has closed the connection.
	/// </summary>
	static byte[] Read(Stream stream)
	{
		var message = new MemoryStream();
		byte[] header;
		do
		{
			header = ReadExactly(stream, 8);
			if (header == null)
				return null;
			message.Write(ReadExactly(stream, (header[2] << 8 | header[3]) - 8), 0, (header[2] << 8 | header[3]) - 8);
		} while ((header[1] & 1) == 0);
		return message.ToArray();
	}

	static byte[] ReadExactly(Stream stream, int count)
	{
		var buffer = new byte[count];
		for (int read = 0, n; read < count; read += n)
			if ((n = stream.Read(buffer, read, count - read)) == 0)
				return null;
		return buffer;
	}

	/// <summary>
	/// Sends a reply (packet type 0x04) as one packet.
	/// </summary>
	static void Send(Stream stream, byte[] payload)
	{
		int length = payload.Length + 8;
		Write(stream, Concat(new byte[] { 0x04, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, payload));
	}

	static byte[] Ntlm(byte[] blob)
	{
		for (int i = 0; i + 8 <= blob.Length; i++)
			if (Encoding.ASCII.GetString(blob, i, 8) == "NTLMSSP\0")
				return blob.Skip(i).ToArray();
		throw new InvalidDataException("No NTLM message in the login.");
	}

	static byte[] Token(byte type, byte[] data)
	{
		return Concat(new byte[] { type, (byte)data.Length, (byte)(data.Length >> 8) }, data);
	}

	static byte[] Done(ushort status)
	{
		return Concat(new byte[] { 0xFD }, BitConverter.GetBytes(status), new byte[10]);
	}

	static byte[] BVarChar(string text)
	{
		return Concat(new byte[] { (byte)text.Length }, Encoding.Unicode.GetBytes(text));
	}

	static byte[] Der(byte tag, byte[] content)
	{
		byte[] length = content.Length < 0x80 ? new byte[] { (byte)content.Length }
			: content.Length < 0x100 ? new byte[] { 0x81, (byte)content.Length }
			: new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
		return Concat(new byte[] { tag }, length, content);
	}

	static void AvPair(Stream stream, ushort id, byte[] value)
	{
		Write(stream, Concat(BitConverter.GetBytes(id), BitConverter.GetBytes((ushort)value.Length), value));
	}

	/// <summary>
	/// An NTLM field: length, maximum length and offset of a payload.
	/// </summary>
	static byte[] Field(int length, int offset)
	{
		return Concat(BitConverter.GetBytes((ushort)length), BitConverter.GetBytes((ushort)length), BitConverter.GetBytes(offset));
	}

	static int UInt16(byte[] data, int offset)
	{
		return BitConverter.ToUInt16(data, offset);
	}

	static void Write(Stream stream, byte[] data)
	{
		stream.Write(data, 0, data.Length);
	}

	static byte[] Concat(params byte[][] parts)
	{
		return parts.SelectMany(part => part).ToArray();
	}
}
