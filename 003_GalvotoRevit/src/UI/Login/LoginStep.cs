namespace Galvoto.Revit.UI.Login;

/// <summary>The sign-in window's steps: the email first, then its password or an emailed code.</summary>
public enum LoginStep
{
    Email,
    Password,
    Code,
}
