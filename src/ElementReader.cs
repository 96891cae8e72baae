/// <summary>
/// A delegate that reads one element of the settings XML.
/// </summary>
internal delegate void ElementReader();
