/*
 * Builds its button list as an interlock list, then exposes that list's current value and a mode
 * setter.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using Crestron.SimplSharp.CrestronIO;

namespace SOLNOTEC.SDK.Device
{
  public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
  {
    public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10 ) : base( owner, device, item ,number)
    {

    }

    /// <summary>
    /// Override that supplies the list the base class stores in _list, so Current and setMode below
    /// can reach it.
    /// </summary>
    protected override CPLLCSDKExtensionUIButtonList newList( string item, int number )
    {
      onConsole?.Invoke( $"[{ getClassType().Name } newList] item={ item }, number={ number }" );
      return new CPLLCSDKExtensionUIListInterlock( getOwner(), getDevice().coverType, 100, item, number );
    }

    /// <summary>
    /// Yields an empty string when _list is not an interlock list or its Current is null.
    /// </summary>
    public string Current => ( _list as CPLLCSDKExtensionUIListInterlock )?.Current ?? string.Empty;

    /// <summary>
    /// Does nothing when _list is not an interlock list.
    /// </summary>
    public void setMode( string mode )
    {
      onConsole?.Invoke( "[" + getClassType().Name + ".setMode] " + mode );
      ( _list as CPLLCSDKExtensionUIListInterlock )?.setMode( mode );
    }
  }
}
