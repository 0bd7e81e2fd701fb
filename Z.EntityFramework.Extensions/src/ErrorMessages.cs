/// <summary>
/// Holds user-facing error texts as public static fields. They are not readonly, so assigning one
/// changes the message for every later use. EntityTypeNotFoundMessage contains a {0} placeholder,
/// meant to be filled with the entity type name through string.Format before it is shown. The other
/// messages are complete as written and take no arguments.
/// </summary>
internal class ErrorMessages
{
    public static string TableNotFoundMessage =
        "Oops! The destination table name could not be found. That typically happens for an unsupported provider. If you use a custom connection, contact us to learn how to set it up within our library. Please report the issue to our support team : support@bulkvendor.example";

    public static string UpdateErrorMessage =
        "An error occurred while updating the entries. See the inner exception for details.";

    public static string EntityTypeNotFoundMessage =
        "Oops! We could not find the entityType '{0}'. Please report the issue to our support team: support@bulkvendor.example";

    public static string BulkDeleteIncludeGraphMessage =
        "Oops! 'IncludeGraph' is not supported for 'BulkDelete' or 'BulkSynchronize'. Please contact our support team for more information: support@bulkvendor.example";

    public static string ProxyUnsafeModeMessage =
        "Oops! When using `IncludeGraph` with `Proxy` entities, the option `UnsafeMode` must be turned on (options.UnsafeMode = true). Contact our support team for more information: support@bulkvendor.example";

    public static string ModelNameNotFoundMessage =
        "Oops! The model name could not be found from either the workspace or the connection string. You can hardcode the model name using `EntityFrameworkManager.ModelName`. Contact our support team for more information: support@bulkvendor.example";
}
