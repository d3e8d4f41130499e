using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Represents a response from the Xero API
/// </summary>
/// <typeparam name="TResult">Type of response data</typeparam>
public class XeroResponse<TResult>
{
    /// <summary>
    /// Gets or sets a value indicating whether request was successful and response can contain requested data
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Gets or sets the status code
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// The HTTP method
    /// </summary>
    public string Method { get; set; }

    /// <summary>
    /// The URI
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// The request body
    /// </summary>
    public string RequestBody { get; set; }

    /// <summary>
    /// Gets or sets the response body
    /// </summary>
    public string Body { get; set; }

    /// <summary>
    /// Gets or sets a response data
    /// </summary>
    public TResult Data { get; set; }

    /// <summary>
    /// Gets or sets an error message if request was unsuccessful
    /// </summary>
    public string Error { get; set; }

    /// <summary>
    /// If an error response, the Error code
    /// </summary>
    public string ErrorCode { get; set; }

    /// <summary>
    /// If an error response, is it a validation error?
    /// </summary>
    public bool IsValidationError { get; set; }

    /// <summary>
    /// If an error response, is it an authorization error?
    /// </summary>
    public bool IsAuthorizationError { get; set; }

    /// <summary>
    /// If an error response, is it a request timeout?
    /// </summary>
    public bool IsTimeout { get; set; }

    /// <summary>
    /// Has the daily limit has been reached?
    /// </summary>
    public bool DailyLimitReached { get; set; }

    /// <summary>
    /// Has the API rate limit has been hit?
    /// </summary>
    public bool IsRateLimited { get; set; }

    /// <summary>
    /// If rate limited, when should the next attempt occur
    /// </summary>
    public DateTime? RetryAtUtc { get; set; }

    /// <summary>
    /// Is this some kind of failure with connecting to Xero regardless of the data?
    /// i.e. is the integration state now possibly compromised
    /// </summary>
    public bool IsConnectionProblem => IsAuthorizationError || IsRateLimited || DailyLimitReached;

    /// <summary>
    /// Get the DayLimit remaining based on the header
    /// X-DayLimit-Remaining: The remaining daily limit using a 24 hour rolling window.
    /// Maximum allowed calls are 5000 per day per organisation.Minimum value of 5000
    /// </summary>
    public int? DayLimitRemaining { get; set; }

    /// <summary>
    /// Get the MinLimit remaining based on the header
    /// X-MinLimit-Remaining: The remaining limit using a 1 minute rolling window.
    /// Maximum 60 API calls in any rolling 60 second window per organisation.Minimum value of 60
    /// </summary>
    public int? MinuteLimitRemaining { get; set; }

    /// <summary>
    /// Gets or sets total duration time in ms the API call took to complete
    /// </summary>
    public int DurationMs { get; set; }

    public string FormatDetails()
    {
        StringBuilder details = new();
        details.AppendLine($"{Method} {Url}");

        if (!string.IsNullOrEmpty(RequestBody))
        {
            details.AppendLine("Request: ");
            details.AppendLine(FormatJson(RequestBody));
        }

        details.AppendLine();
        details.AppendLine($"Status: {StatusCode}; Duration: {DurationMs}ms{(DayLimitRemaining != null ? $"; Day Limit: {DayLimitRemaining}" : string.Empty)}");

        if (!string.IsNullOrEmpty(Body))
            details.AppendLine(FormatJson(Body));

        if (!string.IsNullOrEmpty(Error))
        {
            details.AppendLine();
            details.AppendLine($"Error: {Error}");
        }

        return details.ToString().TrimEnd();
    }

    #region Utilities

    private static string FormatJson(string json)
    {
        try
        {
            return JToken.Parse(json).ToString(Formatting.Indented);
        }
        catch
        {
            return json;
        }
    }

    #endregion
}
