/*
 * Keeps one process-wide registry of callbacks per topic string and runs them when that topic is
 * published. Each Subscribe call appends a delegate to the topic's list. Each Publish overload
 * calls only the stored delegates whose type matches its own shape, so typed and parameterless
 * subscribers on the same topic never see each other's publishes.
 */
using System.Collections.Generic;

namespace NortaRio.Services;

public static class PubSubService
{
	// ---- Topic-name constants ------------------------------------------------
	public static string RERENDER_DEVICE = "Render.Device";
	public static string RERENDER_AUDIO = "Render.Device.Audio";
	public static string DEVICE_REMOVED = "Device.Removed";
	public static string AUDIO_DECODED = "Device.Audio.Decoded";
	public static string STOP_PLAYING = "Playing.Stop";
	public static string START_PLAYING = "Playing.Start";
	public static string BRIDGE_STATE_CHANGED = "Bridge.StateChanged";
	public static string DEVICE_BUS_PRESENCE_CHANGED = "Device.BusPresenceChanged";
	public static string RECORDING_LENGTH_CHANGED = "Device.Recording.LengthChanged";
	public static string OPEN_DMX_CREATOR = "Tools.DmxCreator.Open";
	public static string CREATE_VARIATIONS_UP_TO = "Device.Variations.CreateUpTo";
	public static string OPEN_SOUND_EDITOR = "Tools.SoundEditor.Open";
	public static string REDRAW_FRAMES = "Device.Frames.Redraw";
	public static string REDRAW_OUTPUTS = "Device.Outputs.Redraw";
	public static string PLAYING_CHANGED = "Playing.Changed";
	public static string PAUSE_PLAYING = "Playing.Pause";
	// Pub/Sub topics for recording control
	public static string TOGGLE_RECORDING = "Recording.Toggle";
	public static string DEVICE_RECORDING_CHANGED = "Recording.Device.Changed";
	// ---- Storage ------------------------------------------------------------
	private static readonly Dictionary<string, List<System.Delegate>> _subscribers = [];

	// ---- Subscribe ---------------------------------------------------------
	public static void Subscribe<T>(string topic, System.Action<T> callback)
	{
		// The first subscription to a topic creates its list. Duplicates are not checked, so
		// subscribing the same callback twice makes it run twice on each publish.
		if (!_subscribers.ContainsKey(topic))
		{
			_subscribers[topic] = [];
		}
		_subscribers[topic].Add(callback);
	}

	public static void Subscribe(string topic, System.Action callback)
	{
		if (!_subscribers.ContainsKey(topic))
		{
			_subscribers[topic] = [];
		}
		_subscribers[topic].Add(callback);
	}

	// ---- Unsubscribe -------------------------------------------------------
	public static void Unsubscribe<T>(string topic, System.Action<T>? callback)
	{
		if (_subscribers.ContainsKey(topic))
		{
			// List.Remove drops only the first equal delegate. An unknown topic or an unregistered
			// callback is ignored.
			_subscribers[topic].Remove(callback);
		}
	}

	public static void Unsubscribe(string topic, System.Action? callback)
	{
		if (_subscribers.ContainsKey(topic))
		{
			_subscribers[topic].Remove(callback);
		}
	}
	// ---- Publish -----------------------------------------------------------
	public static void Publish<T>(string topic, T data)
	{
		if (!_subscribers.ContainsKey(topic))
		{
			return;
		}
		// The array snapshot lets a callback subscribe or unsubscribe during a publish without
		// breaking the loop. Such changes take effect from the next publish.
		foreach (var subscriber in _subscribers[topic].ToArray())
		{
			try
			{
				// For example, Publish<int>(topic, 5) reaches Action<int> subscribers, while
				// parameterless Action subscribers on the same topic are skipped.
				if (subscriber is System.Action<T> typedCallback)
				{
					typedCallback(data);
				}
			}
			catch (System.Exception ex)
			{
				// A throwing callback is only logged, and the remaining subscribers still run.
				System.Console.WriteLine($"Error in subscriber for topic '{topic}': {ex.Message}");
			}
		}
	}

	public static void Publish(string topic)
	{
		if (!_subscribers.ContainsKey(topic))
		{
			return;
		}
		foreach (var subscriber in _subscribers[topic].ToArray())
		{
			try
			{
				// Only parameterless subscribers run here. Action<T> subscribers on this topic are
				// skipped.
				if (subscriber is System.Action typedCallback)
				{
					typedCallback();
				}
			}
			catch (System.Exception ex)
			{
				System.Console.WriteLine($"Error in subscriber for topic '{topic}': {ex.Message}");
			}
		}
	}

	// ---- Helpers -----------------------------------------------------------
	public static void ClearTopic(string topic)
	{
		if (_subscribers.ContainsKey(topic))
		{
			// The emptied list stays in the registry, so GetSubscriberCount returns 0 for this
			// topic just as it does for an unknown one.
			_subscribers[topic].Clear();
		}
	}

	public static void ClearAll()
	{
		_subscribers.Clear();
	}

	public static int GetSubscriberCount(string topic)
	{
		if (!_subscribers.ContainsKey(topic))
		{
			return 0;
		}
		// The count includes duplicates and callbacks of both shapes, so it can exceed the number
		// that a single Publish call actually runs.
		return _subscribers[topic].Count;
	}
}
