namespace SOLNOTEC.SDK.Extension
{
  /// <summary>
  /// A list of number buttons for item, shown with the device's cover type.
  /// </summary>
  public class CPLLCSDKExtensionUIButtonList
  {
    protected readonly ICPLLCOwner _owner;

    protected readonly string _coverType;

    protected readonly int _offset;

    protected readonly string _item;

    protected readonly int _number;

    public CPLLCSDKExtensionUIButtonList( ICPLLCOwner owner, string coverType, int offset, string item, int number )
    {
      _owner = owner;
      _coverType = coverType;
      _offset = offset;
      _item = item;
      _number = number;
    }
  }
}
