using System;
using System.Diagnostics.CodeAnalysis;
using Taltenor.Core.Observation;

namespace Taltenor.Core.DeepLink;

/// <summary>
/// A line a link surfaces outside a pane's own chrome, with an optional
/// action. Act clears the line and then runs the action.
/// </summary>
public sealed class LinkNotices: ObservableObject {
	public LinkNotice? Notice { get; private set { this.SetProperty(ref field, value); } }
	public Action? Action { get; private set; }

	public void Show(DeepLinkFailure failure, string? actionKey = null, Action? action = null) {
		// The action key is dropped when there is no action, so a notice never names an action
		// that cannot run.
		this.Notice = new LinkNotice(failure, action is null ? null : actionKey);
		this.Action = action;
	}
	public void Clear() {
		this.Notice = null;
		this.Action = null;
	}
	public void Act() {
		// The action is read before Clear nulls it, so the action may show a new notice that then
		// stays.
		Action? action = this.Action;
		this.Clear();
		action?.Invoke();
	}
}
