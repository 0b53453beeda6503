using System;

namespace DLPlayer
{
	/// <summary>
	/// This build's feature switches, and the rules that depend on them.
	/// </summary>
	public class Features : ILaUrlOverride, Garteria.IFixAspectRatio, Garteria.IPlaySpeedControl
	{
		private const string portal_domain = "player-portal.example";

		public bool CanUseMultiLanguage { get { return true; } }
		public bool AcceptNonDRM { get { return true; } }
		public bool AcceptWmvPyv { get { return true; } }
		public bool CanChangeWmvToWswmv { get { return true; } }

		public decimal Minimum { get { return 0.5m; } }
		public decimal Maximum { get { return 2.0m; } }

		/// <summary>
		/// Only an absolute http or https URL on the portal domain, which WSPlayer also trusts for page
		/// messages, may be asked for a licence.
		/// </summary>
		public bool IsValidLaUrl(string la_url)
		{
			Uri uri;
			if (!Uri.TryCreate(la_url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) {
				return false;
			}
			return Garteria.WSPlayer.IsValidMessageOrigin(la_url);
		}

		/// <summary>
		/// Content that names its distributor and content ID is licensed through the portal, per
		/// distributor; a licence URL already on the portal, or a header without both, stays.
		/// </summary>
		public bool GetLaUrlOverride(ref string new_la_url, string la_url, string content_distributor, string cid)
		{
			if (String.IsNullOrEmpty(content_distributor) || String.IsNullOrEmpty(cid) || IsValidLaUrl(la_url)) {
				return false;
			}
			new_la_url = "http://" + portal_domain + "/" + Uri.EscapeDataString(content_distributor) + "/license?cid=" + Uri.EscapeDataString(cid);
			return true;
		}

		/// <summary>
		/// A picture stored at a DVD frame size (720x480 or 720x576) is anamorphic and shown at 16:9;
		/// any other keeps its own ratio.
		/// </summary>
		public Tuple<int, int> GetOverrideAspectRatio(string license_url, int width, int height)
		{
			if (width == 720 && (height == 480 || height == 576)) {
				return Tuple.Create(16, 9);
			}
			return null;
		}
	}
}
