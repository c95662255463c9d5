// Replacement for the UI Automation interop that the CsWin32 source generator (Microsoft.Windows.CsWin32,
// not served here) would write for SmartInsertService. The interfaces are the real UIAutomationClient.h
// COM interfaces with their real IIDs and vtable order; only the methods SmartInsertService calls are
// usable, the earlier slots are kept as parameterless placeholders so each called method sits in its
// real slot. BSTR results come back as string; the element's name and class name, which may be a null
// BSTR, are read through the extension below. It does the real work on Windows; the CUIAutomation
// object is created by SmartInsertService from its CLSID.

using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Accessibility;

public enum UIA_PATTERN_ID
{
    UIA_TextPatternId = 10014,
}

public enum TextPatternRangeEndpoint
{
    TextPatternRangeEndpoint_Start = 0,
    TextPatternRangeEndpoint_End = 1,
}

public enum TextUnit
{
    TextUnit_Character = 0,
}

[ComImport, Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomation
{
    void CompareElements();
    void CompareRuntimeIds();
    void GetRootElement();
    void ElementFromHandle();
    void ElementFromPoint();
    IUIAutomationElement GetFocusedElement();
}

[ComImport, Guid("D22108AA-8AC5-49A5-837B-37BBB3D7591E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationElement
{
    void SetFocus();
    void GetRuntimeId();
    void FindFirst();
    void FindAll();
    void FindFirstBuildCache();
    void FindAllBuildCache();
    void BuildUpdatedCache();
    void GetCurrentPropertyValue();
    void GetCurrentPropertyValueEx();
    void GetCachedPropertyValue();
    void GetCachedPropertyValueEx();
    void GetCurrentPatternAs();
    void GetCachedPatternAs();
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object GetCurrentPattern(UIA_PATTERN_ID patternId);
    void GetCachedPattern();
    void GetCachedParent();
    void GetCachedChildren();
    void get_CurrentProcessId();
    int CurrentControlType { get; }
    void get_CurrentLocalizedControlType();
    [return: MarshalAs(UnmanagedType.BStr)]
    string? get_CurrentName();
    void get_CurrentAcceleratorKey();
    void get_CurrentAccessKey();
    void get_CurrentHasKeyboardFocus();
    void get_CurrentIsKeyboardFocusable();
    void get_CurrentIsEnabled();
    void get_CurrentAutomationId();
    [return: MarshalAs(UnmanagedType.BStr)]
    string? get_CurrentClassName();
}

/// <summary>
/// The generated interop returns these as a BSTR, whose ToString gives a null string without throwing,
/// and SmartInsertService calls ToString on them; an element with no name or class name reads as "".
/// </summary>
public static class UIAutomationElementExtensions
{
    extension(IUIAutomationElement element)
    {
        public string CurrentName => element.get_CurrentName() ?? "";

        public string CurrentClassName => element.get_CurrentClassName() ?? "";
    }
}

[ComImport, Guid("32EBA289-3583-42C9-9C59-3B6D9A1E9B6A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationTextPattern
{
    void RangeFromPoint();
    void RangeFromChild();
    IUIAutomationTextRangeArray GetSelection();
    void GetVisibleRanges();
    IUIAutomationTextRange DocumentRange { get; }
}

[ComImport, Guid("A543CC6A-F4AE-494B-8239-C814481187A8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationTextRange
{
    IUIAutomationTextRange Clone();
    void Compare();
    void CompareEndpoints();
    void ExpandToEnclosingUnit();
    void FindAttribute();
    void FindText();
    void GetAttributeValue();
    void GetBoundingRectangles();
    void GetEnclosingElement();
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetText(int maxLength);
    void Move();
    int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count);
    void MoveEndpointByRange(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint);
}

[ComImport, Guid("CE4AE76A-E717-4C98-81EA-47371D028EB6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationTextRangeArray
{
    int Length { get; }
    IUIAutomationTextRange GetElement(int index);
}
