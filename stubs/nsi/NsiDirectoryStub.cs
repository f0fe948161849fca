// Stand-in for the KSU NSI directory web service (SOAP 1.1, Basic authentication), which can't be had here:
// an in-process HttpListener on 127.0.0.1 that serves a directory page by page, and the client proxy
// that stands for the one generated from the service's WSDL (used by CrsIntegrationHelper.LoadFromNsi).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using crs.model.Integration;
using crs.model.Integration.Nsi;

namespace NsiStub
{
	/// <summary>
	/// Скважина справочника НСИ
	/// </summary>
	public class NsiWell
	{
		public string Code { get; set; }
		public string Name { get; set; }
		public string Deposit { get; set; }
	}

	/// <summary>
	/// Страница ответа справочника: записи и число страниц
	/// </summary>
	public class NsiWellPage
	{
		public int PageCount { get; set; }
		public NsiWell[] Items { get; set; }
	}

	/// <summary>
	/// Клиент службы справочников НСИ (вместо прокси, созданного по WSDL); адрес по умолчанию — условный,
	/// хост задает LoadFromNsi (hostName)
	/// </summary>
	[WebServiceBinding(Name = "DirectoryServiceSoap", Namespace = NsiDirectoryServer.Ns)]
	public class NsiWellDirectoryClient : BasicAuthSoapHttpClientProtocol
	{
		public NsiWellDirectoryClient()
		{
			Url = "http://nsi.invalid/ksu/DirectoryService.asmx";
		}

		[SoapDocumentMethod(NsiDirectoryServer.Ns + "/GetWells", RequestNamespace = NsiDirectoryServer.Ns,
			ResponseNamespace = NsiDirectoryServer.Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public NsiWellPage GetWells(DirectoryRequest request)
		{
			return (NsiWellPage) Invoke("GetWells", new object[] { request })[0];
		}
	}

	/// <summary>
	/// Служба справочников НСИ на 127.0.0.1 (свободный порт): отдает записи страницами по pageSize,
	/// без верной Basic-аутентификации отвечает 401; запоминает запрошенные страницы
	/// </summary>
	public sealed class NsiDirectoryServer : IDisposable
	{
		public const string Ns = "http://nsi.invalid/directory";

		readonly HttpListener _listener = new HttpListener();
		readonly Thread _thread;
		readonly string _authorization;
		readonly NsiWell[] _wells;
		readonly int _pageSize;

		public NsiDirectoryServer(string userName, string password, NsiWell[] wells, int pageSize)
		{
			_authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
			_wells = wells;
			_pageSize = pageSize;
			var tcp = new TcpListener(IPAddress.Loopback, 0);
			tcp.Start();
			Port = ((IPEndPoint) tcp.LocalEndpoint).Port;
			tcp.Stop();
			_listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
			_listener.Start();
			_thread = new Thread(Serve) { IsBackground = true };
			_thread.Start();
		}

		public int Port { get; }

		/// <summary>Номера запрошенных страниц по порядку</summary>
		public List<int> Pages { get; } = new List<int>();

		/// <summary>Запросы, отклоненные без верной аутентификации</summary>
		public int Rejected { get; private set; }

		void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = _listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					Answer(ctx);
				}
				catch (Exception)
				{
					ctx.Response.StatusCode = 500;
				}
				finally
				{
					ctx.Response.Close();
				}
			}
		}

		void Answer(HttpListenerContext ctx)
		{
			if (ctx.Request.Headers["Authorization"] != _authorization)
			{
				lock (Pages)
					Rejected++;
				ctx.Response.StatusCode = 401;
				ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"nsi\"");
				return;
			}

			string body;
			using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();
			var page = int.Parse(Regex.Match(body, @"<(\w+:)?PageNumber>\s*(?<n>\d+)\s*</").Groups["n"].Value);
			lock (Pages)
				Pages.Add(page);

			var pageCount = Math.Max(1, (_wells.Length + _pageSize - 1) / _pageSize);
			var items = new StringBuilder();
			foreach (var w in _wells.Skip((page - 1) * _pageSize).Take(_pageSize))
				items.Append("<NsiWell><Code>").Append(SecurityElement.Escape(w.Code)).Append("</Code><Name>")
					.Append(SecurityElement.Escape(w.Name)).Append("</Name><Deposit>").Append(SecurityElement.Escape(w.Deposit))
					.Append("</Deposit></NsiWell>");
			var xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
			          "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
			          $"<GetWellsResponse xmlns=\"{Ns}\"><GetWellsResult><PageCount>{pageCount}</PageCount>" +
			          $"<Items>{items}</Items></GetWellsResult></GetWellsResponse></soap:Body></soap:Envelope>";
			var bytes = Encoding.UTF8.GetBytes(xml);
			ctx.Response.StatusCode = 200;
			ctx.Response.ContentType = "text/xml; charset=utf-8";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		public void Dispose()
		{
			_listener.Stop();
			_listener.Close();
			_thread.Join(5000);
		}
	}
}
