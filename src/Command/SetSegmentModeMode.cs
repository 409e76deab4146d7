namespace Obtanix.Xcp.Command
{
	/// <summary>
	/// Mode 
	/// </summary>
	[System.Flags]
    public enum SetSegmentModeMode : byte
    {
        /// <summary>
        /// segment data frozen 
        /// </summary>
        Freeze = 1 << 0,
    }
}
