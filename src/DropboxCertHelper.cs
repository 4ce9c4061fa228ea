using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Security;

namespace BugReporter
{
  /// <summary>
  /// Holds the storage access token and pins HTTPS to the storage service's root certificates,
  /// both read from the program's settings (App.config).
  /// </summary>
  static class DropboxCertHelper
  {
    public static string Token
    {
      get { return ConfigurationManager.AppSettings["Token"]; }
    }

    public static void InitializeCertPinning()
    {
      var pinnedKeys = ConfigurationManager.AppSettings["PinnedRootKeys"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(key => key.Trim());
      // Accepted only without policy errors and with a pinned public key at the chain's root.
      ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
        errors == SslPolicyErrors.None
        && pinnedKeys.Contains(chain.ChainElements[chain.ChainElements.Count - 1].Certificate.GetPublicKeyString(), StringComparer.OrdinalIgnoreCase);
    }
  }
}
