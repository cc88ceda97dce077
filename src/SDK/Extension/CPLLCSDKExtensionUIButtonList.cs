/*
 * The list of buttons the user sees. It shows itself in its owner's UI, shows the titles it is
 * given, and hands a press of button n (1 to number) to onPressed. The interlocked list keeps one
 * mode lit at a time.
 */
using System;

namespace SOLNOTEC.SDK.Extension
{
  public class CPLLCSDKExtensionUIButtonList
  {
    public Action<int> onPressed;

    public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, string item, int number)
    {
      Titles = new string[number];
      owner.UI?.Add(this);
    }

    public string[] Titles { get; private set; }

    public void update(string[] titles)
    {
      Titles = titles;
    }

    /// <summary>
    /// The host's entry for a press of button n.
    /// </summary>
    public void press(int n)
    {
      onPressed?.Invoke(n);
    }
  }

  public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
  {
    public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int join, string item, int number)
      : base(owner, coverType, item, number)
    { }

    public string Current { get; private set; } = string.Empty;

    public void setMode(string mode)
    {
      Current = mode;
    }
  }
}
