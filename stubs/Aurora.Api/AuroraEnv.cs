// Stand-in for the machine framework's environment (Aurora.Api): the event bus over an Rx subject
// and the device manager that stores device configs and publishes their activation.
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Aurora.Api
{
    public record AuroraEvent(string EventId, object Param);

    public interface IEventObservable
    {
        IObservable<AuroraEvent> AsObservable(string eventId);
        void Publish(string eventId, object param);
    }

    public class EventObservable : IEventObservable
    {
        private readonly Subject<AuroraEvent> _subject = new Subject<AuroraEvent>();

        public IObservable<AuroraEvent> AsObservable(string eventId) => _subject.Where(e => e.EventId == eventId);

        public void Publish(string eventId, object param) => _subject.OnNext(new AuroraEvent(eventId, param));
    }

    public class DeviceManager
    {
        public const string DEVICE_ACTIVATED = "AURORA_SYS_DEVICE_ACTIVATED";

        private readonly IEventObservable _eventObservable;
        private readonly Dictionary<string, object> _configs = new Dictionary<string, object>();

        public DeviceManager(IEventObservable eventObservable)
        {
            _eventObservable = eventObservable;
        }

        public object GetDeviceConfig(string deviceId)
        {
            lock (_configs)
            {
                return _configs.TryGetValue(deviceId, out var config) ? config : null;
            }
        }

        public void Activate(string deviceId, object config)
        {
            lock (_configs)
            {
                _configs[deviceId] = config;
            }
            _eventObservable.Publish(DEVICE_ACTIVATED, deviceId);
        }
    }

    public class AuroraEnv
    {
        public AuroraEnv()
        {
            DeviceManager = new DeviceManager(EventObservable);
        }

        public IEventObservable EventObservable { get; } = new EventObservable();
        public DeviceManager DeviceManager { get; }
    }
}
