global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Net;
global using System.Net.Http;
global using System.Threading.Tasks;
global using Android.StandIn;
global using Xunit;
global using Map = System.Collections.Generic.Dictionary<object, object>;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Android.App;
using Microsoft.Data.Sqlite;

namespace Pushphone.Tests
{
	/// <summary>
	/// Every test class in the "Phone" collection shares one Phone and runs serially. A test that
	/// changes preferences or the server must put them back for the tests after it.
	/// </summary>
	[CollectionDefinition("Phone")]
	public class PhoneCollection : ICollectionFixture<Phone>
	{
	}

	/// <summary>The app on a new phone, serving on 127.0.0.1:Port (password "secret"); what its screen printed.</summary>
	public sealed class Phone : IDisposable
	{
		readonly StringWriter _screen = new StringWriter();

		public int Port { get; } = FreePort();
		public Activity Activity { get; set; }
		public string PreviewImage { get; }

		public Phone()
		{
			string folder = Path.Combine(Path.GetTempPath(), "pushphone-" + Guid.NewGuid());
			PreviewImage = Path.Combine(folder, "sdcard", "Pictures", "preview.jpg");
			Directory.CreateDirectory(Path.GetDirectoryName(PreviewImage));
			File.WriteAllText(PreviewImage, "preview image");
			Device.Screen = TextWriter.Synchronized(_screen);
			Device.Start(folder, "Home", "00:11:22:33:44:55", typeof(MainActivity).Assembly);
			Activity = Device.Launch();
			Device.SetPreference("Port", Port.ToString());
			Device.SetPreference("Password", "secret");
			Device.SetPreference("WifiNetworks", "1");
		}

		public void Dispose()
		{
			Device.Stop();
			Directory.Delete(Device.Folder, true);
		}

		public static int FreePort()
		{
			while (true)
				try
				{
					// The upper bound 32768 is exclusive, which keeps the port inside the 1024 to
					// 32767 range the service accepts. The listener is stopped on return, so the
					// port was only known to be free at that moment.
					using var listener = new TcpListener(IPAddress.Loopback, Random.Shared.Next(20000, 32768));
					listener.Start();
					return ((IPEndPoint)listener.LocalEndpoint).Port;
				}
				catch (SocketException)
				{
				}
		}

		public string Since(int mark)
		{
			// TextWriter.Synchronized returns a wrapper whose methods lock on the wrapper itself.
			// Locking Device.Screen here therefore keeps the read of _screen from racing a write.
			lock (Device.Screen)
				return _screen.ToString().Substring(mark);
		}

		/// <summary>
		/// Last throws when no "[notification 1] " line exists yet. That throw ends the wait
		/// instead of retrying, so a notification must already have been printed.
		/// </summary>
		public Task Notified(string clients) => Wait.Until(() => Since(0).Split('\n').Last(l => l.StartsWith("[notification 1] ")).EndsWith("| " + clients), clients);

		public async Task Restore()
		{
			Device.SetPreference("Enabled", "true");
			Device.SetPreference("Port", Port.ToString());
			// WifiNetworks is set again only when the service would still not start. Setting it
			// when the service would already start can change whether the server answers, as
			// SettingsStartStopAndRestartTheService shows.
			if (!PushphoneService.ShouldStart(Application.Context))
				Device.SetPreference("WifiNetworks", "1");
			await Wait.UntilAsync(() => Answers(), "the server");
		}

		public async Task<bool> Answers(int? port = null)
		{
			try
			{
				// Only refused or broken connections count as false. A timeout surfaces as
				// TaskCanceledException and fails the caller.
				return (await Send("/", port: port)).IsSuccessStatusCode;
			}
			catch (System.Net.Http.HttpRequestException)
			{
				return false;
			}
		}

		public Task<HttpResponseMessage> Send(string path, string method = "GET", string header = null, string value = null, byte[] body = null, string from = "127.0.0.1", int? port = null)
		{
			var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + (port ?? Port) + path) { Content = body == null ? null : new ByteArrayContent(body) };
			// Each request opens and closes its own connection, so the source address bound below
			// is the one the server sees.
			request.Headers.ConnectionClose = true;
			if (header != null)
				request.Headers.TryAddWithoutValidation(header, value);
			var handler = new SocketsHttpHandler
			{
				ConnectCallback = async (context, token) =>
				{
					var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					socket.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
					await socket.ConnectAsync(context.DnsEndPoint, token);
					return new NetworkStream(socket, true);
				},
			};
			return new HttpClient(handler) { Timeout = Wait.Timeout }.SendAsync(request);
		}

		public async Task<string> Text(string path, string from = "127.0.0.1") => await (await Send(path, from: from)).Content.ReadAsStringAsync();

		/// <summary>What the server answers until it closes the connection.</summary>
		public async Task<string> Raw(string request)
		{
			using var tcp = new TcpClient();
			await tcp.ConnectAsync(IPAddress.Loopback, Port);
			var stream = tcp.GetStream();
			// Latin-1 maps each byte to one char and back, so raw request and response bytes pass
			// through unchanged.
			await stream.WriteAsync(Encoding.Latin1.GetBytes(request));
			var text = new StringBuilder();
			var buffer = new byte[65536];
			using var timeout = new CancellationTokenSource(Wait.Timeout);
			int count;
			// The loop ends when the server closes the connection. If it stays open past
			// Wait.Timeout, the read throws OperationCanceledException.
			while ((count = await stream.ReadAsync(buffer, timeout.Token)) > 0)
				text.Append(Encoding.Latin1.GetString(buffer, 0, count));
			return text.ToString();
		}

		public string NewFolder() => Directory.CreateDirectory(Path.Combine(Device.SdCard, Guid.NewGuid().ToString())).FullName;

		/// <summary>Runs SQL on phone.db with parameters @0, @1, ...</summary>
		public object Sql(string sql, params object[] args)
		{
			// Without pooling, disposing the connection closes the database file, so the phone's
			// own connections and the folder deletion in Dispose are not blocked.
			using var connection = new SqliteConnection("Data Source=" + Path.Combine(Device.Folder, "phone.db") + ";Pooling=False");
			connection.Open();
			using var command = connection.CreateCommand();
			command.CommandText = sql;
			for (int i = 0; i < args.Length; i++)
				command.Parameters.AddWithValue("@" + i, args[i] ?? DBNull.Value);
			return command.ExecuteScalar();
		}

		public void AddContact(string lookup, string name, string number, string photoUri = null, string thumbUri = null)
		{
			// RETURNING makes the new _id the scalar result, which links the data row to this
			// contact.
			var id = Sql("INSERT INTO contacts (lookup, display_name, photo_uri, photo_thumb_uri, contact_last_updated_timestamp) VALUES (@0, @1, @2, @3, 1700000000000) RETURNING _id", lookup, name, photoUri, thumbUri);
			Sql("INSERT INTO data (contact_id, data1, data4) VALUES (@0, @1, @1)", id, number);
		}

		public async Task<Client> Connect(bool logIn = true, string subProtocol = "Pushphone")
		{
			var client = new Client();
			client._socket.Options.AddSubProtocol(subProtocol);
			using var timeout = new CancellationTokenSource(Wait.Timeout);
			await client._socket.ConnectAsync(new Uri("ws://127.0.0.1:" + Port + "/"), timeout.Token);
			// Receiving starts before logIn so that the reply is collected. Closed completes once
			// the server closes the socket or it fails.
			client.Closed = Task.Run(client.ReceiveAsync);
			if (logIn)
				await client.Result("logIn", "secret");
			return client;
		}
	}

	public sealed class Client : IDisposable
	{
		internal readonly ClientWebSocket _socket = new ClientWebSocket();
		readonly List<Map> _messages = new List<Map>();
		int _taskId;

		public Task Closed { get; internal set; }

		internal async Task ReceiveAsync()
		{
			var buffer = new byte[65536];
			try
			{
				while (true)
				{
					var message = new MemoryStream();
					ValueWebSocketReceiveResult result;
					do
					{
						result = await _socket.ReceiveAsync(buffer.AsMemory(), default);
						message.Write(buffer, 0, result.Count);
					}
					while (!result.EndOfMessage);
					// A close frame also ends with EndOfMessage, so it is recognised only after
					// the inner loop.
					if (result.MessageType == WebSocketMessageType.Close)
						return;
					message.Position = 0;
					lock (_messages)
						_messages.Add((Map)Serialization.Deserialize(message));
				}
			}
			catch (Exception)
			{
			}
		}

		public Task SendRaw(byte[] bytes) => _socket.SendAsync(bytes, WebSocketMessageType.Binary, true, default);

		Task<Map> Take(Func<Map, bool> match, string what) => Wait.Until(() =>
		{
			lock (_messages)
			{
				// With no match, message is null, the Remove removes nothing and Until keeps
				// polling. A matched message is removed, so each one is taken at most once.
				var message = _messages.FirstOrDefault(match);
				_messages.Remove(message);
				return message;
			}
		}, what);

		/// <summary>The reply, {taskId, result} or {taskId, error}; events stay for Event.</summary>
		public async Task<Map> Call(string methodName, params object[] arguments)
		{
			int taskId = Interlocked.Increment(ref _taskId);
			var stream = new MemoryStream();
			Serialization.Serialize(stream, new Dictionary<string, object> { ["methodName"] = methodName, ["taskId"] = taskId, ["arguments"] = arguments });
			await SendRaw(stream.ToArray());
			// Numbers come back from Serialization as double, hence the cast before comparing with
			// the int taskId.
			return await Take(m => m.TryGetValue("taskId", out var id) && (double)id == taskId, "the reply to " + methodName);
		}

		public async Task<object> Result(string methodName, params object[] arguments)
		{
			var reply = await Call(methodName, arguments);
			Assert.False(reply.ContainsKey("error"), methodName + ": " + reply.GetValueOrDefault("error"));
			return reply["result"];
		}

		/// <summary>The arguments of the first event of that name, come before or after.</summary>
		public async Task<List<object>> Event(string methodName) => (List<object>)(await Take(m => methodName.Equals(m.GetValueOrDefault("methodName")), methodName))["arguments"];

		public void Dispose() => _socket.Abort();
	}

	public static class Wait
	{
		public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

		public static Task<T> Until<T>(Func<T> get, string what) => UntilAsync(() => Task.FromResult(get()), what);

		/// <summary>Polls until the value is neither null nor false.</summary>
		public static async Task<T> UntilAsync<T>(Func<Task<T>> get, string what)
		{
			var watch = System.Diagnostics.Stopwatch.StartNew();
			while (true)
			{
				var value = await get();
				// The value false is rejected alongside null, so a bool condition such as
				// Answers() keeps polling. get runs once more after the deadline before the
				// timeout throws.
				if (value is not null && !false.Equals(value))
					return value;
				if (watch.Elapsed > Timeout)
					throw new TimeoutException("Waited in vain for " + what);
				await Task.Delay(20);
			}
		}
	}
}
