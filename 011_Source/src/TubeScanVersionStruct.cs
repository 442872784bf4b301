/// <summary>
/// Holds a version string and an empty extension as compile-time constants.
/// </summary>
internal struct TubeScanVersionStruct
{
    internal const string TubeScanVersion = "4.17.1.877";
    internal const string TubeScanVersionExtension = "";
}
