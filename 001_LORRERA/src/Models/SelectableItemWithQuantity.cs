/*
 * Selectable list entry whose selection flag and quantity are kept in step. Selecting an item with
 * no quantity gives it one unit, clearing it zeroes the quantity, and setting a quantity selects
 * or deselects it. Each setter updates the other property's backing field and raises
 * PropertyChanged for that other property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LORRERA.Annotations;

namespace LORRERA.Models
{
    
    public class SelectableItemWithQuantity : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public bool _selected { get; set; }

        public bool IsSelected
        {
            get => _selected;

            set
            {
                // Selecting with quantity 0 sets it to 1, and deselecting with any positive
                // quantity resets it to 0; otherwise the quantity is left as is.
                if (value && _quantity == 0)
                {
                    _quantity = 1;
                }
                else if (!value && _quantity > 0)
                {
                    _quantity = 0;
                }
                
                // The notification names the paired Quantity, not IsSelected, and fires before
                // _selected is assigned.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Quantity"));

                _selected = value;

            }
        }


        public string Name { get; set; }

        private int _quantity { get; set; }

        public int Quantity
        {
            get => _quantity;

            set
            {
                // Any positive value selects and 0 deselects; a negative value leaves the
                // selection unchanged but is still stored.
                if (value > 0 && !_selected)
                {
                    _selected = true;
                }
                else if (value == 0 && _selected)
                {
                    _selected = false;
                }
                
                // The notification names the paired IsSelected, not Quantity, and fires before
                // _quantity is assigned.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected"));
                
                _quantity = value;
            }
        }



        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
