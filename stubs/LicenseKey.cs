/*
 * Stand-in for the licence check, which can't be had here. It refuses every key: isLicensed stays
 * false whatever is applied, and onLicensed is never raised.
 */
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
  public class LicenseKey : IDisposable
  {
    public Action onLicensed;

    public LicenseKey(Assembly assembly, int seconds) { }

    public bool isLicensed
    {
      get { return false; }
    }

    public void setID(string id) { }
    public void setBundle(string bundle) { }

    /// <summary>
    /// Every key is refused, so the licence state never changes.
    /// </summary>
    public void applyKey(bool hasKey, bool changed, string key) { }

    public void Dispose() { }
  }
}
