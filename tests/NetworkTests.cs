/*
 * Tests Dialog1.NetworkBeep against a small HTTP listener on the loopback address: one request per
 * host address to the URL in Settings.Instance, repeated calls finishing in time, and a
 * WebException when nothing listens. Dispose puts back default settings for later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace USBCheck2012.Tests
{
	public class NetworkTests : IDisposable
	{
		public void Dispose()
		{
			Settings.Instance = new Settings();
		}

		/// <summary>Answers 200, with a body, to each request on 127.0.0.1 and keeps its request line.</summary>
		internal class Listener
		{
			/// <summary>
			/// Port 0 lets the system pick a free port, which Url then reads back.
			/// </summary>
			readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			public readonly List<string> Requests = new List<string>();
			public string Url { get { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/~guest/wbuzzer.cgi"; } }

			public Listener()
			{
				listener.Start();
				Task.Run(() =>
				{
					while (true)
						using (TcpClient client = listener.AcceptTcpClient())
						using (var reader = new StreamReader(client.GetStream()))
						{
							string line = reader.ReadLine();
							// Reads headers up to the blank line that ends them, so the whole
							// request is consumed before answering.
							while (reader.ReadLine() != "") { }
							lock (Requests)
								Requests.Add(line);
							// Content-Length 2 matches the two-byte body, so the client can read
							// the answer to its end.
							byte[] answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok");
							client.GetStream().Write(answer, 0, answer.Length);
						}
				});
			}

			public void Stop()
			{
				listener.Stop();
			}
		}

		[Fact]
		public void EachAddressOfTheHostSendsOneRequestToTheSetUrl()
		{
			var listener = new Listener();
			Settings.Instance = new Settings { V_network_url = listener.Url };
			Dialog1.NetworkBeep();
			listener.Stop();

			// The expected requests: one GET per address of this host, the address in the query
			// after usb&ip=; order is not checked.
			IEnumerable<string> expected = Dns.GetHostEntry(Dns.GetHostName()).AddressList
				.Select(a => "GET /~guest/wbuzzer.cgi?usb&ip=" + a + " HTTP/1.1");
			Assert.Equal(expected.OrderBy(r => r), listener.Requests.OrderBy(r => r));
		}

		[Fact]
		public void RepeatedAlertsDoNotRunOutOfConnections()
		{
			var listener = new Listener();
			Settings.Instance = new Settings { V_network_url = listener.Url };
			// An unclosed answer holds its connection, and only two to a server are allowed.
			Assert.True(Task.Run(() => { for (int i = 0; i < 3; i++) Dialog1.NetworkBeep(); }).Wait(10000));
			listener.Stop();
		}

		[Fact]
		public void NothingListeningThrowsWebException()
		{
			// Starting and then stopping a listener yields a port with nothing listening on it, so
			// the request finds no server.
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			Settings.Instance = new Settings { V_network_url = "http://127.0.0.1:" + port + "/" };

			Assert.Throws<WebException>(() => Dialog1.NetworkBeep());
		}
	}
}
