using System.Runtime.ExceptionServices;

namespace Golems.WinForms;

/// <summary>
///  Provides extensions to <see cref="Form"/> for showing the busy form.
/// </summary>
public static class BusyFormExtensions
{
    /// <summary>
    ///  Performs the work specified in a background thread and shows a
    ///  busy form until the work is complete.
    /// </summary>
    /// <param name="form">
    ///  The owning form of the busy form.
    /// </param>
    /// <param name="work">
    ///  The work to perform.
    /// </param>
    public static void BusyWork(
        this Form form, Action work)
    {
        using var busyForm = new BusyForm(() =>
        {
            // Wrapped to return null so the action fits the Func<object?> that BusyForm expects.
            work();
            return null;
        });

        busyForm.StartPosition = FormStartPosition.CenterParent;
        // Blocks until the worker completes, because the form only allows itself to close then.
        busyForm.ShowDialog(form);

        if (busyForm.Error is { } error)
        {
            // Rethrows the worker's exception on the caller's thread while keeping its original
            // stack trace.
            ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    /// <summary>
    ///  Performs the work specified in a background thread and shows a
    ///  busy form until the work is complete.
    /// </summary>
    /// <typeparam name="T">
    ///  The result type of the function specified.
    /// </typeparam>
    /// <param name="form">
    ///  The owning form of the busy form.
    /// </param>
    /// <param name="work">
    ///  The work to perform.
    /// </param>
    /// <returns>
    ///  The result of the work.
    /// </returns>
    public static T BusyWork<T>(
        this Form form, Func<T> work)
    {
        using var busyForm = new BusyForm(() => work());

        busyForm.StartPosition = FormStartPosition.CenterParent;
        busyForm.ShowDialog(form);

        if (busyForm.Error is { } error)
        {
            ExceptionDispatchInfo.Capture(error).Throw();
        }

        // The cast is valid because Result holds the value returned by work, boxed as object; when
        // work returns null for a reference type, the cast yields null.
        return (T)busyForm.Result!;
    }
}
