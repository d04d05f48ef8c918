using System;
using Galvoto.Compute.Conduit.Join;

namespace Galvoto.Revit.UI.ConnectConduits
{
    /// <summary>A joint's join-type or termination setting, shown as one toggle.
    /// Selection is one-way: turning one on runs its select action, and turning it off
    /// does nothing - <see cref="Refresh"/> takes the choice off when the options no
    /// longer match it.</summary>
    public sealed class ChoiceItem : ObservableObject
    {
        private readonly Func<JoinOptions, bool> _isCurrent;
        private readonly Action _select;
        private bool _isSelected;

        public ChoiceItem(string label, Func<JoinOptions, bool> isCurrent, Action select)
        {
            Label = label;
            _isCurrent = isCurrent;
            _select = select;
        }

        /// <summary>The text shown for the choice.</summary>
        public string Label { get; }

        /// <summary>The toggle's state. Assigning it fires <see cref="_select"/>
        /// when turning on.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Turning off, or turning on an item that is already on, returns here, so _select
                // runs only on an off-to-on change.
                if (!value || _isSelected)
                    return;

                // The flag is set before _select runs, so a Refresh called from inside _select
                // finds this item already on and raises no second notification.
                _isSelected = true;
                OnPropertyChanged();
                _select();
            }
        }

        /// <summary>Re-reads the control state from the managed options.</summary>
        public void Refresh(JoinOptions options)
        {
            var current = _isCurrent(options);
            if (current == _isSelected)
                return;

            // This writes the field directly rather than going through the setter, so it never
            // runs _select. It is the only way a choice goes off.
            _isSelected = current;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
}
