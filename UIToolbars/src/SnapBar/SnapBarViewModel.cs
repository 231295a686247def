/*
 * View model for a snapping toolbar that holds snap toggles and selection filter toggles and
 * exchanges them with other components through the event aggregator. Setting any snap property
 * publishes all seven flags as a SnapSettingsChangedEvent, but only when the value actually
 * changed. Incoming SnapSettingsEvent payloads write the fields directly and raise change
 * notifications without publishing anything back. Filter commands flip one flag in a shared
 * FilterState and publish that same object, and Dispose removes the incoming settings
 * subscription.
 */
using DomainLogic.ObjectSnap;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using UICore.Events;

namespace UIToolbars.SnapBar
{
  public class SnapBarViewModel : BindableBase, IDisposable
  {
    private readonly IEventAggregator _eventAggregator;
    private bool _orthoSnap;
    private bool _objectSnap = true;
    private bool _endpointSnap = true;
    private bool _midpointSnap = true;
    private bool _centerSnap = true;
    private bool _intersectionSnap = true;
    private bool _edgeSnap = true;
    /// <summary>
    /// This single instance is published on every filter change, so subscribers receive the same
    /// object, and its flags keep changing afterward.
    /// </summary>
    private readonly FilterState _filterState = new();

    public SnapBarViewModel(IEventAggregator eventAggregator)
    {
      _eventAggregator = eventAggregator;
      // Goes through the property setter, so toggling also publishes the settings.
      ToggleSnap = new DelegateCommand(() => ObjectSnap = !ObjectSnap);
      FilterLuminairesCmd = new DelegateCommand(FilterLuminaires);
      FilterGridsCmd = new DelegateCommand(FilterGrids);
      FilterRoomsCmd = new DelegateCommand(FilterRooms);
      _eventAggregator.GetEvent<SnapSettingsEvent>().Subscribe(OnSnapSettingsReceived);
    }
    public DelegateCommand ToggleSnap { get; }
    public DelegateCommand FilterLuminairesCmd { get; }
    public DelegateCommand FilterGridsCmd { get; }
    public DelegateCommand FilterRoomsCmd { get; }
    public bool ObjectSnap
    {
      get => _objectSnap;
      set
      {
        // SetProperty returns false when the value is unchanged, so assigning the same value
        // publishes nothing.
        if(SetProperty(ref _objectSnap, value))
          SendSnapSettings();
      }
    }

    public bool EndpointSnap
    {
      get => _endpointSnap;
      set
      {
        if(SetProperty(ref _endpointSnap, value))
          SendSnapSettings();
      }
    }

    public bool MidpointSnap
    {
      get => _midpointSnap;
      set
      {
        if(SetProperty(ref _midpointSnap, value))
          SendSnapSettings();
      }
    }

    public bool CenterSnap
    {
      get => _centerSnap;
      set
      {
        if(SetProperty(ref _centerSnap, value))
          SendSnapSettings();
      }
    }

    public bool OrthoSnap
    {
      get => _orthoSnap;
      set
      {
        if(SetProperty(ref _orthoSnap, value))
          SendSnapSettings();
      }
    }

    public bool IntersectionSnap
    {
      get => _intersectionSnap;
      set
      {
        if(SetProperty(ref _intersectionSnap, value))
          SendSnapSettings();
      }
    }

    public bool EdgeSnap
    {
      get => _edgeSnap;
      set
      {
        if(SetProperty(ref _edgeSnap, value))
          SendSnapSettings();
      }
    }

    public bool IncludeLuminaires => _filterState.Luminaires;

    public bool IncludeGrids => _filterState.Grids;

    public bool IncludeRooms => _filterState.Rooms;

    private void OnSnapSettingsReceived(SnapSettings settings)
    {
      // Writing the backing fields instead of the properties keeps received settings from being
      // published again as a SnapSettingsChangedEvent.
      _objectSnap = settings.Enabled;
      _endpointSnap = settings.EndPoint;
      _midpointSnap = settings.MidPoint;
      _centerSnap = settings.Center;
      _orthoSnap = settings.Orthogonal;
      _intersectionSnap = settings.Intersection;
      _edgeSnap = settings.OnEdge;
      // Notifications are raised for all seven properties, whether or not each value changed.
      RaisePropertyChanged(nameof(ObjectSnap));
      RaisePropertyChanged(nameof(EndpointSnap));
      RaisePropertyChanged(nameof(MidpointSnap));
      RaisePropertyChanged(nameof(CenterSnap));
      RaisePropertyChanged(nameof(OrthoSnap));
      RaisePropertyChanged(nameof(IntersectionSnap));
      RaisePropertyChanged(nameof(EdgeSnap));
    }

    private void SendSnapSettings()
    {
      _eventAggregator.GetEvent<SnapSettingsChangedEvent>().Publish(new()
      {
        Enabled = _objectSnap,
        EndPoint = _endpointSnap,
        MidPoint = _midpointSnap,
        Center = _centerSnap,
        Orthogonal = _orthoSnap,
        Intersection = _intersectionSnap,
        OnEdge = _edgeSnap
      });
    }

    private void FilterLuminaires()
    {
      _filterState.Luminaires = !_filterState.Luminaires;
      // Published after the flip so subscribers see the new state; the matching Include property
      // notification follows.
      _eventAggregator.GetEvent<SelectionFilterEvent>().Publish(_filterState);
      RaisePropertyChanged(nameof(IncludeLuminaires));
    }

    private void FilterGrids()
    {
      _filterState.Grids = !_filterState.Grids;
      _eventAggregator.GetEvent<SelectionFilterEvent>().Publish(_filterState);
      RaisePropertyChanged(nameof(IncludeGrids));
    }

    private void FilterRooms()
    {
      _filterState.Rooms = !_filterState.Rooms;
      _eventAggregator.GetEvent<SelectionFilterEvent>().Publish(_filterState);
      RaisePropertyChanged(nameof(IncludeRooms));
    }

    public void Dispose()
    {
      // Only the snap settings subscription is removed; the filter commands hold no subscriptions
      // of their own.
      _eventAggregator.GetEvent<SnapSettingsEvent>().Unsubscribe(OnSnapSettingsReceived);
    }
  }
}
