namespace HttpApiNetWrapper.ApiObjects.Http
{
    /// <summary>
    /// Represents an export request error.
    /// </summary>
	public class ExportError
	{
	    /// <summary>
	    /// Numeric reason for the failure; ReasonText holds its readable form.
	    /// </summary>
	    public int ReasonCode { get; set; }

        public string ReasonText { get; set; }
    }
}
