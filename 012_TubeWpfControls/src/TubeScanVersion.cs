/// <summary>
/// const values are copied into the using code at compile time, so rebuild it after a change.
/// </summary>
internal struct TubeScanVersionStruct
{
	//type is string and not version since the release and distribution process expects a string
	internal const string TubeScanVersion = "4.17.1.877";
	internal const string TubeScanVersionExtension = "";
}
