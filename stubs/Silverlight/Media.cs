// Stand-in for Silverlight 5's DRM client (System.Windows.Media.LicenseAcquirer): the platform side
// builds a challenge that carries ChallengeCustomData, hands it to OnAcquireLicense, and completes when
// a licence response is set or the acquisition is cancelled. Nothing is decrypted.
using System.IO;
using System.Security;
using System.Text;

namespace System.Windows.Media
{
    public class AcquireLicenseCompletedEventArgs : EventArgs
    {
        internal AcquireLicenseCompletedEventArgs(bool cancelled) { Cancelled = cancelled; }
        public bool Cancelled { get; private set; }
    }

    public class LicenseAcquirer
    {
        bool pending;
        public Uri LicenseServerUriOverride { get; set; }
        public string ChallengeCustomData { get; set; }
        public event EventHandler<AcquireLicenseCompletedEventArgs> AcquireLicenseCompleted;

        /// <summary>What the platform does for protected media: a challenge for the server that the media names.</summary>
        public void AcquireLicenseAsync(Uri licenseServerUri)
        {
            pending = true;
            string challenge = "<AcquireLicense xmlns=\"http://schemas.microsoft.com/DRM/2007/03/protocols\"><LA_URL>" + SecurityElement.Escape(licenseServerUri.ToString())
                + "</LA_URL><CustomData>" + SecurityElement.Escape(ChallengeCustomData ?? "") + "</CustomData></AcquireLicense>";
            OnAcquireLicense(new MemoryStream(Encoding.UTF8.GetBytes(challenge)), licenseServerUri);
        }

        protected virtual void OnAcquireLicense(Stream licenseChallenge, Uri licenseServerUri) { CancelAsync(); }

        protected void SetLicenseResponse(Stream licenseResponse) { Complete(false); }

        public void CancelAsync() { Complete(true); }

        void Complete(bool cancelled)
        {
            if (!pending) return;
            pending = false;
            Deployment.Current.Dispatcher.BeginInvoke(() => {
                var h = AcquireLicenseCompleted;
                if (h != null) h(this, new AcquireLicenseCompletedEventArgs(cancelled));
            });
        }
    }
}
