/*
 * Describes one editor page by its title and description, with optional content.
 */
namespace Galvoto.Revit.UI.ConfigEditor
{
    public sealed class PageViewModel
    {
        public PageViewModel(string title, string description, object? content = null)
        {
            Title = title;
            Description = description;
            // When no content is given, the page itself becomes its content.
            Content = content ?? this;
        }

        public string Title { get; }

        public string Description { get; }

        public object Content { get; }
    }
}
