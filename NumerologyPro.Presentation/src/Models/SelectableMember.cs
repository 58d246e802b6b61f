/*
 * Wraps a client entry in an observable selection flag for picking group-reading members.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NumerologyPro.Presentation.Models;

public partial class SelectableMember(CustomerListItem customer) : ObservableObject
{
    public CustomerListItem Customer { get; } = customer;
    public string DisplayName => Customer.DisplayName;
    public string BirthLabel => $"{Customer.BirthDate:yyyy/MM/dd}・{Customer.GenderLabel}";

    /// <summary>
    /// Only IsSelected raises change notifications; the other values come from the immutable
    /// record.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
