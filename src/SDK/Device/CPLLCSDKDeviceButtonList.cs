/*
 * Base for a button-list device that keeps the owner and device it was given and the list a
 * subclass builds in newList. The base constructor calls newList, so newList runs before the
 * subclass's own constructor body and cannot rely on fields that body sets.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  public abstract class CPLLCSDKDeviceButtonList
  {
    public Action<string> onConsole;

    protected readonly CPLLCSDKExtensionUIButtonList _list;

    readonly ICPLLCOwner _owner;

    readonly SOLNOTECListButtonsDevice _device;

    protected CPLLCSDKDeviceButtonList( ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number )
    {
      _owner = owner;
      _device = device;
      _list = newList( item, number );
    }

    protected abstract CPLLCSDKExtensionUIButtonList newList( string item, int number );

    public Type getClassType() => GetType();

    public ICPLLCOwner getOwner() => _owner;

    public SOLNOTECListButtonsDevice getDevice() => _device;
  }
}
