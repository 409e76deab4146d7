namespace Obtanix.Xcp.Command
{
	/// <summary>
	/// SetRequest Mode 
	/// </summary>
	[System.Flags]
    public enum SetRequestMode : byte
    {
        /// <summary>
        /// CLEAR_DAQ_REQ 
        /// </summary>
        ClearDaqReq = 1 << 3,
        /// <summary>
        /// STORE_DAQ_REQ 
        /// </summary>
        StoreDaqReq = 1 << 2,
        /// <summary>
        /// STORE_CAL_REQ 
        /// </summary>
        StoreCalReq = 1 << 0,
    }
}
