/*
 * Supplies factory methods that turn a getter, an optional setter and a property name into typed
 * bindings for a dialer view. Each factory reads one property, either from the dialer view model
 * or from a single suggestion item. All of them go through one shared helper. Only Number and Hint
 * pass a setter, so they alone can write values back to the source.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

public partial class DialerDesktopView
{
#nullable disable
	/// <summary>
	/// Builds a compiled binding that reads a single property of the source.
	/// </summary>
	static BindingBase CreateBinding<TSource, TValue>(Func<TSource, TValue> getter, Action<TSource, TValue> setter, string path)
	{
		// The getter is wrapped to return the value with true, marking it as read successfully.
		// The single handler pairs an identity selector with the path, so the binding listens for
		// a change named path on the source itself. If path differs from the property name,
		// changes are never picked up.
		return new TypedBinding<TSource, TValue>(
			source => (getter(source), true),
			setter,
			new[] { new Tuple<Func<TSource, object>, string>(source => source, path) });
	}

	// Dialer input

	internal static BindingBase CreateNumberBinding(BindingExtension extension) =>
		CreateBinding<DialerViewModel, string>(static vm => vm.Number, static (vm, value) => vm.Number = value, "Number");

	/// <summary>
	/// The setter is null, so this binding only flows from the view model to the view.
	/// </summary>
	internal static BindingBase CreateHasInputBinding(BindingExtension extension) =>
		CreateBinding<DialerViewModel, bool>(static vm => vm.HasInput, null, "HasInput");

	/// <summary>
	/// This hands over the command instance itself, so a replaced BackspaceCommand reaches the view
	/// only when its change is reported.
	/// </summary>
	internal static BindingBase CreateBackspaceCommandBinding(BindingExtension extension) =>
		CreateBinding<DialerViewModel, Command>(static vm => vm.BackspaceCommand, null, "BackspaceCommand");

	// Suggestion list

	internal static BindingBase CreateSuggestionHeaderBinding(BindingExtension extension) =>
		CreateBinding<DialerViewModel, string>(static vm => vm.SuggestionHeader, null, "SuggestionHeader");

	/// <summary>
	/// This refreshes only when the Suggestions property is reported as changed. Adding or removing
	/// items is seen through the collection's own change events.
	/// </summary>
	internal static BindingBase CreateSuggestionsBinding(BindingExtension extension) =>
		CreateBinding<DialerViewModel, ObservableCollection<DialerSuggestion>>(static vm => vm.Suggestions, null, "Suggestions");

	// Suggestion item

	internal static BindingBase CreateIsInboundBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, bool>(static item => item.IsInbound, null, "IsInbound");

	/// <summary>
	/// Item factories use DialerSuggestion as the source, so they resolve against each list entry
	/// rather than the view model.
	/// </summary>
	internal static BindingBase CreateIsOutboundBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, bool>(static item => item.IsOutbound, null, "IsOutbound");

	internal static BindingBase CreateIsMissedBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, bool>(static item => item.IsMissed, null, "IsMissed");

	/// <summary>
	/// AvatarColor is passed through as a Color, with no conversion here.
	/// </summary>
	internal static BindingBase CreateAvatarColorBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, Color>(static item => item.AvatarColor, null, "AvatarColor");

	internal static BindingBase CreateIsMatchBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, bool>(static item => item.IsMatch, null, "IsMatch");

	internal static BindingBase CreateInitialsBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, string>(static item => item.Initials, null, "Initials");

	/// <summary>
	/// This reads the same IsMatch as CreateIsMatchBinding. Each call still returns a new binding
	/// object.
	/// </summary>
	internal static BindingBase CreateSecondIsMatchBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, bool>(static item => item.IsMatch, null, "IsMatch");

	internal static BindingBase CreatePresenceColorBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, Color>(static item => item.PresenceColor, null, "PresenceColor");

	/// <summary>
	/// This is a third separate IsMatch binding, built the same way as the other two.
	/// </summary>
	internal static BindingBase CreateThirdIsMatchBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, bool>(static item => item.IsMatch, null, "IsMatch");

	internal static BindingBase CreateDisplayNameBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, string>(static item => item.DisplayName, null, "DisplayName");

	internal static BindingBase CreateNumberTextBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, string>(static item => item.NumberText, null, "NumberText");

	/// <summary>
	/// This reads DisplayName exactly like CreateDisplayNameBinding, returning its own instance.
	/// </summary>
	internal static BindingBase CreateSecondDisplayNameBinding(BindingExtension extension) =>
		CreateBinding<DialerSuggestion, string>(static item => item.DisplayName, null, "DisplayName");

	// Hint and status

	internal static BindingBase CreateHintBinding(BindingExtension extension) =>
		CreateBinding<DialerViewModel, string>(static vm => vm.Hint, static (vm, value) => vm.Hint = value, "Hint");

	/// <summary>
	/// HasHint is read-only here, while Hint above is two-way.
	/// </summary>
	internal static BindingBase CreateHasHintBinding(BindingExtension extension) =>
		CreateBinding<DialerViewModel, bool>(static vm => vm.HasHint, null, "HasHint");

	internal static BindingBase CreateSipStatusShortBinding(BindingExtension extension) =>
		CreateBinding<DialerViewModel, string>(static vm => vm.SipStatusShort, null, "SipStatusShort");

	/// <summary>
	/// IsSipReady is bound as a plain bool, and any mapping to visuals happens outside this method.
	/// </summary>
	internal static BindingBase CreateIsSipReadyBinding(BindingExtension extension) =>
		CreateBinding<DialerViewModel, bool>(static vm => vm.IsSipReady, null, "IsSipReady");

	internal static BindingBase CreateMyNumberTextBinding(BindingExtension extension) =>
		CreateBinding<DialerViewModel, string>(static vm => vm.MyNumberText, null, "MyNumberText");

	/// <summary>
	/// Like the other flags, this has no setter and only follows HasMyNumberText.
	/// </summary>
	internal static BindingBase CreateHasMyNumberTextBinding(BindingExtension extension) =>
		CreateBinding<DialerViewModel, bool>(static vm => vm.HasMyNumberText, null, "HasMyNumberText");
#nullable restore
}
