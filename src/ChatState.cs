/*
 * Tracks the current chat type, the type before it and the last local or global type, all updated
 * on each Set.
 */
using UnityEngine;

public class ChatState
{

	public enum Type
	{
		LOCAL,
		GLOBAL,
		CLAN,
        NONE,
				FRIENDLY_BATTLE
	}

	private Type _chatStateInternal;
	private Type _previousState;
	private Type _previousGlobal;

	public ChatState()
	{
		_chatStateInternal = Type.LOCAL;
		_previousState = Type.NONE;
		_previousGlobal = Type.LOCAL;
	}

	public Type Get()
	{
		return _chatStateInternal;
	}

	public void Set(Type newState)
	{
		// NONE is never stored as the previous state. From the initial LOCAL, setting CLAN, NONE,
		// then GLOBAL leaves GetPrevious at CLAN and GetPreviousGlobal at LOCAL.
		if (_chatStateInternal != Type.NONE)
		{
			_previousState = _chatStateInternal;
		}

		if (_chatStateInternal == Type.LOCAL || _chatStateInternal == Type.GLOBAL)
		{
			_previousGlobal = _chatStateInternal;
		}

		_chatStateInternal = newState;
	}

	public Type GetPrevious()
	{
		return _previousState;
	}

	public Type GetPreviousGlobal()
	{
		return _previousGlobal;
	}
}
