namespace IxbeNia
{
	/// <summary>
	/// Data read callback used for asynchronous error checking
	/// </summary>
	/// <param name="data"></param>
	public delegate void DataReadCallback(byte[] data);
}
