namespace SOLNOTEC.SDK.Extension
{
  /// <summary>
  /// A button list of which one choice at a time is on.
  /// </summary>
  public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
  {
    volatile string _current = string.Empty;

    public CPLLCSDKExtensionUIListInterlock( ICPLLCOwner owner, string coverType, int offset, string item, int number ) : base( owner, coverType, offset, item, number )
    {
    }

    public string Current => _current;

    public void setMode( string mode )
    {
      _current = mode ?? string.Empty;
    }
  }
}
