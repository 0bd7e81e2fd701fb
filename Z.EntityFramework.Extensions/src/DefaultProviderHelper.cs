/// <summary>
/// Empty subclass, it takes all of its behavior from BulkOperationRunner.
/// </summary>
internal class DefaultProviderHelper : BulkOperationRunner
{
}
