/*
 * Base for bindable models. SetProperty stores a value and raises PropertyChanged only when the
 * new value differs by the default equality comparer, and it returns whether anything changed.
 * CallerMemberName fills in the name of the calling property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZenviRix.AuditSystem.Helpers;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
