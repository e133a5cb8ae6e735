/*
 * Tracks which modals are open, keyed by a kind string, and shows and hides them through the two
 * callbacks given to the constructor. Present builds a close action before the modal exists and
 * passes it to the factory. Only after the factory returns a modal is that modal recorded and
 * shown. Closing removes the entry, hides the modal and runs onClosed, at most once per modal.
 * PresentHanded wraps a modal that already exists, and Dismiss closes the open entries whose kind
 * matches a predicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltenor.Core.Windows;

public sealed class ModalPresenter<TModal> where TModal : class
{
    private sealed record Entry(string Kind, TModal Modal, Action Close);

    private readonly Action<TModal> _show;
    private readonly Action<TModal> _hide;
    private readonly List<Entry> _open = new();

    public ModalPresenter(Action<TModal> show, Action<TModal> hide)
    {
        _show = show;
        _hide = hide;
    }

    public IReadOnlyList<(string Kind, TModal Modal)> Open =>
        _open.Select(entry => (entry.Kind, entry.Modal)).ToList();

    public bool IsOpen(string kind) => _open.Any(entry => entry.Kind == kind);

    public TModal? Present(string kind, Func<Action, TModal?> make, Action? onClosed = null)
    {
        var closed = false;
        TModal? modal = null;
        Entry? entry = null;
        void Close()
        {
            // Repeated calls do nothing. So does a call the factory makes before it has returned,
            // because modal is still null and nothing has been shown yet.
            if (closed || modal is null)
            {
                return;
            }

            closed = true;
            if (entry is not null)
            {
                _open.Remove(entry);
            }
            _hide(modal);
            onClosed?.Invoke();
        }

        modal = make(Close);
        if (modal is null)
        {
            return null;
        }

        entry = new Entry(kind, modal, Close);
        _open.Add(entry);
        _show(modal);
        return modal;
    }

    public void PresentHanded(string kind, TModal modal, Action<TModal, Action> subscribeCloseRequest, Action? putAway = null)
    {
        putAway?.Invoke();
        // The wrapped modal is presented without an onClosed callback.
        Present(kind, close => { subscribeCloseRequest(modal, close); return modal; });
    }

    public void Dismiss(Func<string, bool> which)
    {
        // The matches are copied first, because each Close removes its entry from _open while the
        // loop is running.
        foreach (var entry in _open.Where(entry => which(entry.Kind)).ToList())
        {
            entry.Close();
        }
    }
}
