namespace SOLNOTEC.SDK
{
  /// <summary>
  /// Whoever hosts the devices and their UI; handed in by the library's caller.
  /// </summary>
  public interface ICPLLCOwner
  {
  }
}
