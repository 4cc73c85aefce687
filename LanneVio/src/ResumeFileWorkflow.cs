/*
 * Runs resume import, export and structure-approval calls on thread-pool tasks that check the
 * cancellation token before and after the handler call. Import uses the diagnostics path when the
 * handler supports it and carries any confirmable handler along; CommitImportAsync then applies
 * the import and runs approval unless cancellation was requested. PrepareFileAsync and
 * PreparedResumeFile split a file write in two steps: JSON goes to a dot-prefixed temp file in the
 * destination's folder, Publish moves it over the destination, and Dispose deletes the temp file.
 */
using LanneVio.Abstractions;
using System.Text;

namespace LanneVio;

public sealed class ResumeFileWorkflow
{
    public static Task<ImportedResume?> ImportAsync(
        IResumeImportHandler handler, string path, CancellationToken cancellationToken) =>
        RunAsync(async () =>
        {
            // The diagnostics path always returns an ImportedResume, even when its Json is empty,
            // unlike the plain path below.
            if (handler is ITraceableResumeImportHandler traceable)
            {
                var imported = await traceable.ImportWithDiagnosticsAsync(path, cancellationToken)
                    .ConfigureAwait(false);
                // The as-cast yields null when the handler cannot confirm, so no approval is
                // possible for that import.
                return new ImportedResume(
                    imported.Json,
                    imported.Diagnostics,
                    handler as IConfirmableResumeImportHandler);
            }

            var json = await handler.ImportAsync(path, cancellationToken).ConfigureAwait(false);
            // A null, empty or whitespace-only result such as "  " becomes null rather than an
            // ImportedResume.
            return string.IsNullOrWhiteSpace(json)
                ? null
                : new ImportedResume(json, null, null);
        }, cancellationToken);

    public static Task<string?> ExportAsync(
        IResumeExportHandler handler, string json, CancellationToken cancellationToken) =>
        RunAsync(() => handler.ExportAsync(json, cancellationToken), cancellationToken);

    public static Task<bool> ApproveAsync(
        IConfirmableResumeImportHandler handler, ResumeStructureProfileApproval approval,
        CancellationToken cancellationToken) =>
        RunAsync(() => handler.ApproveStructureProfileAsync(approval, cancellationToken),
            cancellationToken);

    /// <summary>Applies an import, then runs the approval unless cancellation was requested.</summary>
    public static async Task<bool> CommitImportAsync(
        Func<bool> apply, Func<Task> approve, CancellationToken cancellationToken)
    {
        // Throwing here means apply never runs for an import that was already cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        if (!apply())
        {
            return false;
        }

        // Once apply has succeeded the method returns true, whether approval ran, was skipped or
        // was cancelled.
        if (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured synchronization context. Only
                // OperationCanceledException is swallowed; other approval failures propagate.
                await approve().ConfigureAwait(true);
            }
            catch (OperationCanceledException) { }
        }

        return true;
    }

    /// <summary>
    /// If the token is already cancelled, Task.Run completes as cancelled without invoking the
    /// action. The check after the await discards a result that finished after cancellation.
    /// </summary>
    public static Task<T> RunAsync<T>(
        Func<Task<T>> action, CancellationToken cancellationToken) => Task.Run(
        async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await action().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }, cancellationToken);

    /// <summary>Writes JSON to a temporary file next to the destination.</summary>
    public static async Task<PreparedResumeFile> PrepareFileAsync(
        string destination, string json, CancellationToken cancellationToken)
    {
        var full = Path.GetFullPath(destination);
        var temporary = Path.Combine(Path.GetDirectoryName(full)!,
            $".lannevio-{Guid.NewGuid():N}.tmp");
        var prepared = new PreparedResumeFile(temporary, full);
        try
        {
            await File.WriteAllTextAsync(temporary, json, new UTF8Encoding(false),
                cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return prepared;
        }
        catch
        {
            // Removes the partial temp file on any failure, including cancellation, before
            // rethrowing.
            prepared.Dispose();
            throw;
        }
    }
}

/// <summary>Owns an adjacent temp file until it is moved over the destination.</summary>
public sealed class PreparedResumeFile : IDisposable
{
    private readonly string _temporaryPath;
    private readonly string _destination;

    internal PreparedResumeFile(string temporaryPath, string destination)
    {
        _temporaryPath = temporaryPath;
        _destination = destination;
    }

    public void Publish(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With overwrite set, an existing destination is replaced. A later Dispose then finds no
        // temp file, and File.Delete does not throw for a missing file.
        File.Move(_temporaryPath, _destination, overwrite: true);
    }

    public void Dispose() => File.Delete(_temporaryPath);
}
