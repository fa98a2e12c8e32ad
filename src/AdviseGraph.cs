/*
 * Searches a tree of advice nodes depth first, visiting each node before its children. A subtree
 * is skipped whole when its root's Prune returns true. The first node whose GetSuggestion succeeds
 * notifies its ancestors through NotifySuggetion, and its wrapper is returned. If nothing
 * succeeds, the result is false with an AdviseType.None wrapper.
 */
using System.Collections.Generic;
using UnityEngine;

public class AdviseGraph
{
	public AdviseGraph( AdviseGraphNode root )
	{
		_root = root;
	}

	public bool Advise( out TankAdvisor.AdviseWrapper wrapper )
	{
		Stack<AdviseGraphNode> nodeStack = new Stack<AdviseGraphNode>();
		nodeStack.Push( _root );

		while( nodeStack.Count > 0 )
		{
			AdviseGraphNode node = nodeStack.Pop();
			if( node.Prune() )
			{
				continue;
			}
			
			if( node.GetSuggestion( out wrapper ) )
			{
				node.NotifySuggetion( wrapper );
				return true;
			}

			// Children are pushed in reverse so that Edges[0] is popped first, which visits
			// siblings in list order.
			for( int i = node.Edges.Count - 1; i >= 0; --i )
			{
				nodeStack.Push( node.Edges[ i ] );
			}
		}

		wrapper = new TankAdvisor.AdviseWrapper( AdviseType.None, null );
		return false;
	}

	public override string ToString()
	{
		string output = string.Empty;

		// Numbering starts at 2 and follows the same order as Advise, but prunes nothing, so every
		// node is listed.
		int nodeNumber = 2;
		Stack<AdviseGraphNode> nodeStack = new Stack<AdviseGraphNode>();
		nodeStack.Push( _root );

		while( nodeStack.Count > 0 )
		{
			AdviseGraphNode node = nodeStack.Pop();
			output +=  ",\nNodeNumber " + nodeNumber + " " + node.ToString();
			for( int i = node.Edges.Count - 1; i >= 0; --i )
			{
				nodeStack.Push( node.Edges[ i ] );
			}
			++nodeNumber;
		}
		
		return string.Format( "[AdviseGraph] {0}", output );
	}

	private AdviseGraphNode	_root;
}
