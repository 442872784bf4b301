using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using CommonLibrary;
using TubeInterop;

/// <summary>
/// Version of TubeScan content
/// </summary>
internal struct TubeScanVersionStruct
{
    /// <summary>
    /// Version of TubeScan content that has been saved to a file
    /// </summary>
    internal const string TubeScanVersion = "4.17.1.877";
    /// <summary>
    /// Personal extension to content version
    /// </summary>
    internal const string TubeScanVersionExtension = "";
}
