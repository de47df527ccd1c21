// Stand-in for the CurrencyConvertor XML Web Service, which can no longer be had: a small SOAP 1.1
// server on this machine that answers ConversionRate from the rates in rates.txt beside it.
// It listens at the URL that SmartCurrency's App.config names.
using System;
using System.Collections;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace CurrencyConvertor {
	class Program {
		const string ns = "http://www.webserviceX.NET/";

		static void Main() {
			Hashtable rates = new Hashtable();
			foreach(string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rates.txt"))) {
				if(line.StartsWith("#")) continue;
				string[] parts = line.Split(' ');
				rates[parts[0]] = double.Parse(parts[1], CultureInfo.InvariantCulture);
			}
			Uri url = new Uri(ConfigurationManager.AppSettings["SmartCurrency.WebServiceX.CurrencyConvertor"]);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(url.GetLeftPart(UriPartial.Authority) + "/");
			listener.Start();
			Console.WriteLine("CurrencyConvertor listening at " + url);
			while(true) {
				HttpListenerContext context = listener.GetContext();
				string body;
				try {
					XmlDocument request = new XmlDocument();
					request.Load(context.Request.InputStream);
					XmlNamespaceManager names = new XmlNamespaceManager(request.NameTable);
					names.AddNamespace("x", ns);
					double from = (double)rates[request.SelectSingleNode("//x:FromCurrency", names).InnerText];
					double to = (double)rates[request.SelectSingleNode("//x:ToCurrency", names).InnerText];
					body = "<ConversionRateResponse xmlns=\"" + ns + "\"><ConversionRateResult>"
						+ (to / from).ToString("R", CultureInfo.InvariantCulture) + "</ConversionRateResult></ConversionRateResponse>";
				}
				catch(Exception e) {
					context.Response.StatusCode = 500;
					body = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + System.Security.SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
				}
				byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
					+ body + "</soap:Body></soap:Envelope>");
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}
	}
}
