/*
 * Acquires media licenses by posting the license challenge over HTTP itself. OnAcquireLicense
 * stores the challenge and a server URL whose scheme follows the XAP's scheme. DoAcquireLicense,
 * RequestStreamCallback and ResponseCallback then chain asynchronously, and a 200 response body is
 * passed to OnAcquireResponse subscribers rather than applied. A subscriber can apply a license
 * body with SetLicenseString or repeat the post with extra custom data through
 * RetryAcquireLicense, and any failure along the chain cancels through CancelAsync.
 * GetChallengeCustomData builds a Base64 JSON description of the client.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Browser;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.SilverlightMediaFramework.Utilities.Extensions;
using System.Reflection;
using System.Json;
using System.Collections.Generic;
using System.Text;

namespace Garteria
{
	public class WSPRLicenseAcquirer : LicenseAcquirer
	{
		public WSPRLicenseAcquirer()
		{
		}

		/// <summary>
		/// Kept after OnAcquireLicense so that RetryAcquireLicense can post the same challenge to
		/// resolved_la_url again.
		/// </summary>
		protected string challenge_string;
		protected string resolved_la_url;

		public class OnAcquireResponseEventArgs : EventArgs
		{
			public string responseStr { get; set; }
		}

		/// <summary>
		/// Initialized with empty delegates so both events can be raised without a null check.
		/// </summary>
		public event EventHandler<EventArgs> OnAcquireStart = delegate {};

		public event EventHandler<OnAcquireResponseEventArgs> OnAcquireResponse = delegate { };

		protected override void OnAcquireLicense(Stream licenseChallenge, Uri licenseServerUri)
		{
			OnAcquireStart(this,EventArgs.Empty);
			try{
				StreamReader reader = new StreamReader(licenseChallenge);
				challenge_string = reader.ReadToEnd();

				string resolved_la_url_string = LicenseServerUriOverride == null ? licenseServerUri.ToString() : LicenseServerUriOverride.ToString();
				string cs = Application.Current.Host.Source.Scheme;
				if(cs == Uri.UriSchemeHttps){
					resolved_la_url_string = resolved_la_url_string.Replace("http://","https://");
				}else if(cs == Uri.UriSchemeHttp){
					resolved_la_url_string = resolved_la_url_string.Replace("https://","http://");
				}
				this.resolved_la_url = resolved_la_url_string;
				this.DoAcquireLicense(resolved_la_url_string);

			}
			catch(Exception){
				this.CancelAcquireLicense();
			}
		}

		private void DoAcquireLicense(string la_url)
		{
			try {
				
				//http://blogs.msdn.com/b/silverlight_sdk/archive/2008/10/28/low-level-web-requests.aspx
				HttpWebRequest request = WebRequest.Create (new Uri(la_url)) as HttpWebRequest;
				request.Method = "POST";
				request.ContentType = "text/xml";
				//ライセンス要求がUIを表示する必要があるか、リダイレクトしてはならない場合、設定
				//この設定で、必ずresponseがすぐ帰ってくるようになり、CancelAcquireLicenseを多用する必要がなくなり、スッキリした
				request.Headers["msprdrm_server_redirect_compat"] = "false";
				request.Headers["msprdrm_server_exception_compat"] = "false";

				// Continues in RequestStreamCallback, with the request passed as the async state.
				request.BeginGetRequestStream (new AsyncCallback (RequestStreamCallback), request);

			} catch (Exception) {
				this.CancelAcquireLicense();
			}
		}

		public void RetryAcquireLicense(string ext_custom_data)
		{
			OnAcquireStart(this, EventArgs.Empty);

			var la_url = resolved_la_url;
			la_url += la_url.IndexOf('?') < 0 ? '?' : '&';
			la_url += "custom_data=" + ext_custom_data;

			DoAcquireLicense(la_url);
		}

		private void RequestStreamCallback (IAsyncResult ar) 
		{
			try {
				HttpWebRequest req = ar.AsyncState as HttpWebRequest;
				req.ContentType = "text/xml";
				
				//書き込みストリームを取得（Streamにchallenge_stringを書き込む）
				Stream postStream = req.EndGetRequestStream(ar);
				StreamWriter writer = new StreamWriter(postStream, Encoding.UTF8);
				writer.Write(challenge_string);
				writer.Close();
				
				//Responseを得る
				req.BeginGetResponse(new AsyncCallback(ResponseCallback),req);
			}
			catch (Exception)
			{
				this.CancelAcquireLicense();
			}
		}

		private void ResponseCallback(IAsyncResult ar)
		{
			try {
				HttpWebRequest request = ar.AsyncState as HttpWebRequest;
				HttpWebResponse response;
				try{
					response = request.EndGetResponse(ar) as HttpWebResponse;
				}catch(WebException ex){
					// Non-success statuses arrive as a WebException, and its response is used so
					// they reach the status check and cancel.
					response = ex.Response as HttpWebResponse;
					
				}
				
				if(response.StatusCode != HttpStatusCode.OK)
				{
					response.Close();
					this.CancelAcquireLicense();
					return;
				}
				Stream data = response.GetResponseStream ();
				StreamReader sr = new StreamReader (data);
				string rs = sr.ReadToEnd ();
				sr.Close();
				response.Close();
				
				// The body is not applied here; a subscriber decides what to do with it, such as
				// passing it to SetLicenseString.
				OnAcquireResponse(this,new OnAcquireResponseEventArgs(){responseStr = rs});
				
			}catch(Exception){
				this.CancelAcquireLicense();
			}
		}

		public void SetLicenseString(string license)
		{
			// The UTF-8 bytes of the license text become the response stream handed to the base
			// class.
			MemoryStream responseStream = new MemoryStream(Encoding.UTF8.GetBytes(license));
			this.SetLicenseResponse(responseStream);
		}

		private void CancelAcquireLicense(){
			this.CancelAsync();
		}

		public static string GetChallengeCustomData(string init_custom_data)
		{
			// The result is JSON with client_info, xap_path, and auth_token when the init data has
			// one, returned as Base64 of its UTF-8 bytes.
			var client_info = new Dictionary<string,JsonValue>();
			client_info.Add("os_version", Environment.OSVersion.ToString());
			client_info.Add("silverlight_version", Environment.Version.ToString());
			Assembly asm = Assembly.GetExecutingAssembly();
			object[] objs = asm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
			// xap_version is added only when the assembly carries a file-version attribute.
			if ((objs != null) && (objs.Length > 0)){
				AssemblyFileVersionAttribute a = objs[0] as AssemblyFileVersionAttribute;
				client_info.Add("xap_version", a.Version);
			}
			// The browser fields are added only when running in the browser.
			if (!Application.Current.IsRunningOutOfBrowser)
			{
				client_info.Add("browser_name", HtmlPage.BrowserInformation.Name);
				client_info.Add("browser_version", HtmlPage.BrowserInformation.BrowserVersion.ToString());
				client_info.Add("browser_platform", HtmlPage.BrowserInformation.Platform);
			}

			var jo_client_info = new KeyValuePair<string,JsonValue>("client_info",new JsonObject(client_info));
			var jo_outer = new JsonObject(jo_client_info);
			
			// Keeps the scheme, user info, host, port and path, leaving out the query and
			// fragment.
			var xap_path = Application.Current.Host.Source.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.SafeUnescaped);
			jo_outer.Add("xap_path", xap_path);
			
			if(!String.IsNullOrEmpty(init_custom_data)){
				try{
					// init_custom_data is Base64url JSON; a decode or parse failure, or a value
					// that is not an object, simply leaves auth_token out.
					var init_custom_data_bytes = CommonTool.FromBase64UrlString(init_custom_data);
					var init_custom_data_str = Encoding.UTF8.GetString(init_custom_data_bytes, 0, init_custom_data_bytes.Length);
					var jo_init_custom_data = JsonValue.Parse(init_custom_data_str) as JsonObject;
				
					const string key_auth_token = "auth_token";
					if(jo_init_custom_data.ContainsKey(key_auth_token)){
						
						jo_outer.Add(key_auth_token, jo_init_custom_data[key_auth_token]);
					}
				}catch{}
			}
			
			var chc = jo_outer.ToString();
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(chc));
		}

	}
}
