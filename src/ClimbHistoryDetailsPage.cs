/*
 * Page that raises caller-supplied callbacks, OnOpened after base entry and OnClosing before base
 * exit, and returns the assigned ParentPage with a set-active transition when going back.
 */
using System;
using UnityEngine.UI;
using Zorro.UI;

namespace ClimbInfoTracker;

internal sealed class ClimbHistoryDetailsPage : UIPage, IHaveParentPage
{
    internal UIPage? ParentPage { get; set; }
    internal Action? OnOpened { get; set; }
    internal Action? OnClosing { get; set; }

    public override void OnPageEnter()
    {
        base.OnPageEnter();
        OnOpened?.Invoke();
    }

    public override void OnPageExit()
    {
        OnClosing?.Invoke();
        base.OnPageExit();
    }

    public (UIPage?, PageTransistion?) GetParentPage()
    {
        return (ParentPage, new SetActivePageTransistion());
    }
}
