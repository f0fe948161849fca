/*
 * Checks that WebClientEx enforces its configurable timeout. It runs a local HttpListener whose
 * handler sleeps for the number of milliseconds given in the delay query parameter before replying
 * "ok".
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using crs.Helpers;
using Xunit;

namespace crs.Tests
{
	public class WebClientExTests
	{
		[Fact]
		public void TimeoutGovernsRequests()
		{
			// Port 0 lets the OS pick a free port. The TCP listener is stopped before HttpListener
			// starts so that HttpListener can bind the same port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint) listener.LocalEndpoint).Port;
			var http = new HttpListener();
			listener.Stop();
			http.Prefixes.Add($"http://127.0.0.1:{port}/");
			http.Start();
			var server = new Thread(() =>
			{
				try
				{
					while (http.IsListening)
					{
						var ctx = http.GetContext();
						var delay = int.Parse(ctx.Request.QueryString["delay"]);
						Thread.Sleep(delay);
						var body = Encoding.UTF8.GetBytes("ok");
						ctx.Response.OutputStream.Write(body, 0, body.Length);
						ctx.Response.Close();
					}
				}
				catch (Exception)
				{
				}
			}) { IsBackground = true };
			server.Start();
			try
			{
				using (var client = new WebClientEx(TimeSpan.FromMilliseconds(2000)))
				{
					Assert.Equal(2000, client.Timeout);
					Assert.Equal("ok", client.DownloadString($"http://127.0.0.1:{port}/?delay=0"));
					// 300 ms is far below the 1500 ms server delay, so the second request must
					// fail with status Timeout.
					client.TimeoutSpan = TimeSpan.FromMilliseconds(300);
					var ex = Assert.Throws<WebException>(() => client.DownloadString($"http://127.0.0.1:{port}/?delay=1500"));
					Assert.Equal(WebExceptionStatus.Timeout, ex.Status);
				}
			}
			finally
			{
				http.Stop();
			}
		}
	}
}
