/*
 * Links a source node to a target node in a search graph and records the selection that led there
 * and how many playouts passed through it. Attaching the target also registers this edge as
 * incoming on that node. Playout results are counted here and then passed into the target.
 * DumpTree writes the subtree as nested HTML list items.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace mcts {
  public class DagEdge {
    private DagNode target;

    internal object Selection { get; private set; }
    internal int Visits { get; private set; }
    internal DagNode Source { get; private set; }
    internal DagNode Target {
      get {
        return target;
      }
      set {
        // A target can be set only once, but a null value leaves the edge unattached and can still
        // be replaced.
        if (target != null) {
          throw new InvalidOperationException("Cannot change an edge's target");
        }
        target = value;
        if (target != null) {
          target.AddIncomingEdge(this);
        }
      }
    }

    public DagEdge (DagNode source, object selection) {
      Source = source;
      Selection = selection;
      target = null;
      Visits = 0;
    }

    public void UpdateFromPlayout(float value) {
      Visits++;
      Target.UpdateFromPlayout(value);
    }

    internal void DumpTree(StreamWriter sw) {
      sw.WriteLine("<li>Selection={0}, visits={1} &#8594; ", Selection, Visits);

      if (Target != null) {
        sw.WriteLine("Value={0}, visits={1}", Target.AverageValue, Target.Visits);
        if (Target.OutEdges.Count > 0) {
          sw.WriteLine("<ul style='display: none'>");
          var childrenWithVisits = new List<DagEdge>(Target.OutEdges);
          // Children are listed most visited first.
          childrenWithVisits.Sort((DagEdge a, DagEdge b) => b.Visits.CompareTo(a.Visits));
          foreach (var child in childrenWithVisits) {
            child.DumpTree(sw);
          }
          sw.WriteLine("</ul>");
        }
      }
      else {
        sw.WriteLine("null");
      }

      sw.WriteLine("</li>");
    }
  }
}
