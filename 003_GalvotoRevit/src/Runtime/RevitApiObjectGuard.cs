/*
 * Wraps Revit API access in checks that turn null input, invalid objects and thrown exceptions
 * into a false result, so callers can test a document or element before they use it. The Try
 * methods form a chain: an application leads to its active UI document, that leads to its
 * document, and a document plus an id leads to an element, with each step checked before the next.
 * The long and generic overloads convert the id or filter the element type, then reuse the
 * ElementId path.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Runtime;

internal static class RevitApiObjectGuard
{
    public static bool IsValid(Document? document)
    {
        if (document is null)
            return false;

        try
        {
            return document.IsValidObject;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Both documents must be valid before Equals is called, so two nulls or one invalid document
    /// give false, not true.
    /// </summary>
    public static bool IsSameDocument(Document? candidate, Document? other)
    {
        if (!IsValid(candidate) || !IsValid(other))
            return false;

        try
        {
            return candidate!.Equals(other);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsValid(Element? element)
    {
        if (element is null)
            return false;

        try
        {
            return element.IsValidObject;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A null application, or one without an active UI document, gives false through the UIDocument
    /// overload.
    /// </summary>
    public static bool TryGetValidDocument(UIApplication? uiApplication, out Document? document)
    {
        document = null;
        return TryGetValidDocument(uiApplication?.ActiveUIDocument, out document);
    }

    public static bool TryGetValidDocument(UIDocument? uiDocument, out Document? document)
    {
        document = null;
        if (uiDocument is null)
            return false;

        Document? candidate;
        try
        {
            candidate = uiDocument.Document;
        }
        catch
        {
            return false;
        }

        if (!IsValid(candidate))
            return false;

        document = candidate;
        return true;
    }

    public static bool TryGetValidElement(Document? document, ElementId? elementId, out Element? element)
    {
        element = null;
        // Null and InvalidElementId are rejected up front, so GetElement is only called with an id
        // that could name an element.
        if (!IsValid(document) || elementId is null || elementId == ElementId.InvalidElementId)
            return false;

        Element? candidate;
        try
        {
            candidate = document!.GetElement(elementId);
        }
        catch
        {
            return false;
        }

        if (!IsValid(candidate))
            return false;

        element = candidate;
        return true;
    }

    public static bool TryGetValidElement(Document? document, long rawElementId, out Element? element) =>
        TryGetValidElement(document, rawElementId.CreateElementId(), out element);

    public static bool TryGetValidElement<T>(Document? document, ElementId? elementId, out T? element)
        where T : Element
    {
        element = null;
        // An element that exists but is not a T gives false and a null out value, just as a
        // missing element does.
        if (!TryGetValidElement(document, elementId, out var candidate) || candidate is not T typed)
            return false;

        element = typed;
        return true;
    }

    public static bool TryGetValidElement<T>(Document? document, long rawElementId, out T? element)
        where T : Element =>
        TryGetValidElement<T>(document, rawElementId.CreateElementId(), out element);
}
