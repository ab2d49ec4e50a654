/*
 * Wraps a failure, prefixing the cause's type name and the analysed location.
 */
namespace ZalvaNia;

public sealed class AnalysisException(string location, Exception cause)
    : Exception($"{cause.GetType().Name} while analysing {location}: {cause.Message}", cause);
