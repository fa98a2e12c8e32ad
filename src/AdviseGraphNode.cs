/*
 * Defines the advice tree's nodes. The base node holds a type, a prune test, its parent and its
 * children, and its constructor attaches the new node to the parent given. The generic node asks a
 * delegate for a suggestion. PrunningNode never suggests and only gates its subtree.
 * SuggestionNode is never pruned. RefusalRecordNode clears the refusal records whenever a
 * suggestion succeeds anywhere beneath it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using User;

public abstract class AdviseGraphNode
{
	public AdviseType Type;
	public Func<bool> Prune;
	public AdviseGraphNode Parent;
	public List<AdviseGraphNode> Edges;

	public AdviseGraphNode( AdviseGraphNode parent, Func<bool> prune, AdviseType type = AdviseType.None )
	{
		if( prune == null ) Debug.LogWarning("AdviseGraphNode should receive non null delegate!");

		Type = type;
		Prune = prune;
		Parent = parent;
		// Registering with the parent before Edges exists is fine, since AddEdge only touches the
		// parent's list.
		if( parent != null ) parent.AddEdge( this );
		Edges = new List<AdviseGraphNode>( 1 );
	}

	public abstract bool GetSuggestion( out TankAdvisor.AdviseWrapper wrapper );

	/// <summary>
	/// Passes the notification up the parent chain, so each ancestor's override runs.
	/// </summary>
	public virtual void NotifySuggetion( TankAdvisor.AdviseWrapper wrapper )
	{
		if( Parent != null ) Parent.NotifySuggetion( wrapper );
	}

	public void AddEdge( AdviseGraphNode node )
	{
		if( node != null )
		{
			Edges.Add( node );
		}
	}

	public override string ToString()
	{
		return string.Format( "[AdviseGraphNode] {0}, {1}", Type.ToString(), Edges.Count.ToString() );
	}
}

public abstract class AdviseGraphNode<T>
    : AdviseGraphNode where T : class
{
	public Func<T> GetSuggestionInternal;

	public AdviseGraphNode( AdviseGraphNode parent, Func<bool> prune, Func<T> getSuggestion, AdviseType type = AdviseType.None )
        : base( parent, prune, type )
    {
		if( getSuggestion == null ) Debug.LogWarning("AdviseGraphNode should receive non null delegate!");

		GetSuggestionInternal = getSuggestion;
    }

    /// <summary>
    /// A non-null suggestion is wrapped with this node's Type and a null one with AdviseType.None.
    /// The result reports whether the wrapped type equals Type.
    /// </summary>
    public override bool GetSuggestion(out TankAdvisor.AdviseWrapper wrapper)
    {
        AdviseType type = AdviseType.None;
        T suggestion = GetSuggestionInternal();
        if( suggestion != null )
        {
            type = Type;
        }
        wrapper = new TankAdvisor.AdviseWrapper( type, suggestion );
        return type == Type;
    }

	public override string ToString()
	{
		// Includes the name of the suggestion delegate's method so that nodes can be told apart in
		// logs.
		return string.Format( "[AdviseGraphNode<T>] {0}, {1}, {2}", Type.ToString(), Edges.Count.ToString(), GetSuggestionInternal.Method.Name );
	}
}

public class PrunningNode : AdviseGraphNode
{
	public PrunningNode( AdviseGraphNode parent, Func<bool> prune ) : base( parent, prune, AdviseType.None) {}

	public override bool GetSuggestion( out TankAdvisor.AdviseWrapper wrapper )
	{
		wrapper = new TankAdvisor.AdviseWrapper( AdviseType.None, null );
		return false;
	}
}

public class SuggestionNode<T> : AdviseGraphNode<T> where T : class
{
	/// <summary>
	/// Its prune test is a static method that always returns false, so the search always visits
	/// this node.
	/// </summary>
	public SuggestionNode( AdviseGraphNode parent, Func<T> suggestionHelper, AdviseType type ) : base( parent, NeverPrune, suggestionHelper, type ) {}

	private static bool NeverPrune() { return false; }
}

public class RefusalRecordNode : PrunningNode
{
	public RefusalRecordNode( AdviseGraphNode parent, Func<bool> prune ) : base( parent, prune ) {}

	public override void NotifySuggetion( TankAdvisor.AdviseWrapper wrapper )
	{	
		base.NotifySuggetion( wrapper );	
		// Runs after the base call has notified every ancestor above this node.
		TankAdvisor.ResetRefusalRecords();
	}
}
