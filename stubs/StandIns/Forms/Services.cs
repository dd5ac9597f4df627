// Stand-in for Xamarin.Forms (not the real library): Forms.Init, Device, DependencyService and MessagingCenter.
using System;
using System.Collections.Generic;
using System.Linq;
using Phone;

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>Starts the phone's main loop, on which the UI and await continuations run.</summary>
        public static void Init() => MainLoop.Start();
    }

    public static class Device
    {
        public static void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);
    }

    public static class DependencyService
    {
        static readonly Dictionary<Type, Type> implementations = new Dictionary<Type, Type>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public static void Register<TInterface, TImplementation>() where TInterface : class where TImplementation : class, TInterface, new()
        {
            lock (implementations) { implementations[typeof(TInterface)] = typeof(TImplementation); instances.Remove(typeof(TInterface)); }
        }

        /// <summary>
        /// Only types given to Register are found and any other interface gives null, whereas
        /// Xamarin.Forms also finds implementations named by the Dependency assembly attribute.
        /// </summary>
        public static T Get<T>() where T : class
        {
            lock (implementations)
            {
                if (!instances.TryGetValue(typeof(T), out object instance) && implementations.TryGetValue(typeof(T), out Type type))
                    instances[typeof(T)] = instance = Activator.CreateInstance(type);
                return (T)instance;
            }
        }
    }

    public static class MessagingCenter
    {
        sealed class Subscription
        {
            public string Message;
            public Type SenderType;
            public Action<object> Callback;
        }

        static readonly List<Subscription> subscriptions = new List<Subscription>();

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback) where TSender : class
        {
            lock (subscriptions)
                subscriptions.Add(new Subscription { Message = message, SenderType = typeof(TSender), Callback = s => callback((TSender)s) });
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            List<Subscription> targets;
            lock (subscriptions)
                targets = subscriptions.Where(s => s.Message == message && s.SenderType.IsAssignableFrom(typeof(TSender))).ToList();
            foreach (var s in targets)
                s.Callback(sender);
        }
    }
}
