namespace IxbeNia
{
    /// <summary>
    /// Method to call if user is using serial version of library and a successful decoded read takes place
    /// </summary>
    /// <param name="data"></param>
    internal delegate void SharedSerialDataReceivedCallback(string data);

    /// <summary>
    /// Method to call if user is using serial version of library and an error occurs
    /// </summary>
    internal delegate void SharedSerialErrorReceivedCallback();
}
