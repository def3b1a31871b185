using UnityEngine;

/// <summary>
/// The session table's graph area: builds a row's top and side line graphs and knows which row is
/// selected.
/// </summary>
public class SessionGraph : MonoBehaviour {

	public Transform topGraphParent;
	public Transform sideGraphParent;

	private SessionRow _selectedRow;
	public SessionRow selectedRow {
		get { return _selectedRow; }
	}

	public GameObject AddTopLineGraphToRow(TFlightData flight) {

		return AddGraph(flight, topGraphParent, false, "TopGraph");
	}

	public GameObject AddSideLineGraphToRow(TFlightData flight) {

		return AddGraph(flight, sideGraphParent, true, "SideGraph");
	}

	public void SessionSelected(SessionRow row) {

		_selectedRow = row;
	}

	public void SessionDeselected(SessionRow row) {

		if(_selectedRow == row) {
			_selectedRow = null;
		}
	}

	/// <summary>
	/// One graph object per row and view, shown at once.
	/// </summary>
	private GameObject AddGraph(TFlightData flight, Transform parent, bool side, string graphName) {

		GameObject graph = new GameObject(graphName);
		graph.transform.parent = parent != null ? parent : transform;

		LineGraphManager lineGraph = graph.AddComponent<LineGraphManager>();
		lineGraph.sideView = side;
		lineGraph.CreateLineGraph(flight);
		lineGraph.DrawLines();
		return graph;
	}
}
