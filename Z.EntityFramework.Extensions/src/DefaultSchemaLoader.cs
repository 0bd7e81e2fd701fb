/// <summary>
/// Empty subclass, it takes all of its behavior from DefaultBulkExecutor.
/// </summary>
internal class DefaultSchemaLoader : DefaultBulkExecutor
{
}
