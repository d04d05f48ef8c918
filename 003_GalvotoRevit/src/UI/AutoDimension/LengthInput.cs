using System;
using System.ComponentModel;
using System.Globalization;

namespace Galvoto.Revit.UI.AutoDimension
{
    /// <summary>
    /// A whole-millimetre length the user types, validated against the service's own limits.
    /// </summary>
    public sealed class LengthInput : INotifyPropertyChanged
    {
        private const int LargestMm = 100000;

        private readonly string _emptyError;
        private string _text;
        private int? _millimetres;

        /// <summary>
        /// Capture the length the input box opens on.
        /// </summary>
        public LengthInput(int millimetres, string emptyError)
        {
            _emptyError = emptyError ?? throw new ArgumentNullException(nameof(emptyError));

            // The opening value is stored without passing through TryParse, so ValidationError
            // starts null.
            _millimetres = millimetres;
            _text = millimetres.ToString(CultureInfo.InvariantCulture);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// What the user has typed.
        /// </summary>
        public string Text
        {
            get => _text;
            set
            {
                // Null is treated as empty text, so it gets the empty-input error instead of
                // failing in Trim.
                var next = value ?? string.Empty;
                // Identical text skips re-parsing and notification.
                if (_text == next)
                    return;

                _text = next;
                // Rejected text clears the value, so Millimetres throws until the text is
                // corrected.
                _millimetres = TryParse(next, out var valid, out var error) ? (int?)valid : null;
                ValidationError = error;
                // An empty property name refreshes every binding at once: Text, Millimetres,
                // ValidationError and HasValidationError.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            }
        }

        /// <summary>
        /// The accepted value; throws while the text is not a valid length.
        /// </summary>
        public int Millimetres
        {
            get
            {
                if (_millimetres is { } millimetres)
                    return millimetres;

                throw new InvalidOperationException("LengthInput: the text is not a whole number of millimetres.");
            }
        }

        /// <summary>
        /// Why the text is rejected; <c>null</c> when the text parsed.
        /// </summary>
        public string ValidationError { get; private set; }

        public bool HasValidationError => ValidationError != null;

        public bool IsValid => !HasValidationError;

        // Accepted range: [0, 100 000] mm.
        internal static bool IsAccepted(int millimetres) => millimetres is >= 0 and <= LargestMm;

        private bool TryParse(string text, out int millimetres, out string error)
        {
            millimetres = 0;
            error = null;

            // Surrounding whitespace is ignored, so " 250 " is accepted as 250.
            var trimmed = text.Trim();
            if (trimmed.Length == 0)
            {
                error = _emptyError;
                return false;
            }

            // Only ASCII digits pass, so "12.5", "-3" and "1 000" all get the whole-number error.
            foreach (var character in trimmed)
            {
                if (character is not (>= '0' and <= '9'))
                {
                    error = "Only whole numbers are accepted.";
                    return false;
                }
            }

            // A run of digits can still exceed int.MaxValue; TryParse folds that into the same
            // range error rather than throwing on the user's keystroke.
            if (!int.TryParse(
                    trimmed,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out millimetres)
                || !IsAccepted(millimetres))
            {
                // "100001" and an over-long run such as "99999999999" both land here.
                error = $"Enter a length of {LargestMm} mm or less.";
                return false;
            }

            return true;
        }
    }
}
