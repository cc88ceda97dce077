/*
 * Configuration helpers shared by the drivers: whether a developer is testing, tidying the
 * definition's items, and recording one complaint per field for the host to show.
 */
using SOLNOTEC.SDK.Extension;
using System.Collections.Generic;
using System.Diagnostics;

namespace SOLNOTEC.Support
{
  public static class CPLLCIO
  {
    /// <summary>
    /// True while a debugger is attached.
    /// </summary>
    public static bool isTesting()
    {
      return Debugger.IsAttached;
    }

    /// <summary>
    /// Blank entries of the definition's items become empty strings.
    /// </summary>
    public static void fillIn(IList<string> items)
    {
      for (var i = 0; i < items.Count; i++)
        if (items[i] == null)
          items[i] = string.Empty;
    }

    public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKExtensionNode nd)
    {
      complain(eDict, nd, SCALAR.IPADDRESS, SOLNOTECStrings.INVALID_IP);
    }
    public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKExtensionNode nd)
    {
      complain(eDict, nd, SCALAR.USERNAME, SOLNOTECStrings.INVALID_U_P);
    }
    public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKExtensionNode nd)
    {
      complain(eDict, nd, SCALAR.ACCESSTOKEN, SOLNOTECStrings.INVALID_TK);
    }
    public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKExtensionNode nd)
    {
      complain(eDict, nd, SCALAR.URL, SOLNOTECStrings.INVALID_URL);
    }

    /// <summary>
    /// Only the first complaint per field is kept.
    /// </summary>
    private static void complain(Dictionary<string, string> eDict, CPLLCSDKExtensionNode nd, string key, string complaint)
    {
      nd?.onConsole?.Invoke($"{key} :: {complaint}");
      eDict.TryAdd(key, complaint);
    }
  }
}
