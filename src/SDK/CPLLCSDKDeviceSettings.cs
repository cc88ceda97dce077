/*
 * What a driver declares about itself: licensing, the kind of driver, and how its UI is built and
 * prompted. hasUi follows uiTitle, so a driver that names its UI keeps it.
 */
namespace SOLNOTEC.SDK
{
  public class CPLLCSDKDeviceSettings
  {
    public bool isExtension;
    public bool isDevice;
    public bool isTesting;
    public bool useSaveState;
    public string licenseKey = string.Empty;
    public string licenseBundle = string.Empty;
    public string coverType = string.Empty;
    public string uiTitle = string.Empty;
    public string iconClose = string.Empty;

    public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptFeedback, promptTileOnly, promptPolling, promptIcons;
    public bool defClick, defFeedback, defHome, defRoom, defTileOnly;

    public bool hasUi
    {
      get { return !string.IsNullOrEmpty(uiTitle); }
    }
  }
}
