/*
 * Extends the SOAP client so that, when UserName is set, every request it creates carries a Basic
 * Authorization header and matching credentials.
 */
using System;
using System.Net;
using System.Text;
using System.Web.Services.Protocols;

namespace crs.model.Integration
{
  /// <summary>
  /// Клиент SOAP-службы с базовой (Basic) аутентификацией: заголовок Authorization отправляется с каждым запросом
  /// </summary>
  public class BasicAuthSoapHttpClientProtocol : SoapHttpClientProtocol
  {
    public string UserName { get; set; }

    public string Password { get; set; }

    protected override WebRequest GetWebRequest(Uri uri)
    {
      var request = base.GetWebRequest(uri);
      if (!string.IsNullOrEmpty(UserName))
      {
        // For example, UserName "u" with a null Password encodes "u:". Because the header is set
        // directly, it goes out on the first request rather than after a challenge.
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + (Password ?? "")));
        request.Headers[HttpRequestHeader.Authorization] = "Basic " + token;
        request.Credentials = new NetworkCredential(UserName, Password);
      }
      return request;
    }
  }
}
