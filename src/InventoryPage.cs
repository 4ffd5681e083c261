/*
 * Packs spawners into a grid of cells and frees their cells again on removal. Initialize must run
 * once to build the column-by-row markers that AddSpawner reads. AddSpawner scans rows, then
 * columns, for the first free block that covers the spawner's cell-rounded footprint. It marks
 * that block filled, places the spawner as a child, and stores the claimed markers under the
 * spawnable name so that RemoveSpawner clears exactly those cells.
 */
using System.Collections.Generic;
using UnityEngine;

public class InventoryPage : MonoBehaviour {
	public int cellSize = 5;
	public int columns = 5;
	public int rows = 5;

	public float pageMaxDepth = 10f;

	public Vector3 offset;
	public bool vertical = true;

	private bool initialized = false;

	/// <summary>
	/// The same marker object sits in the grid and in a spawner's marker list, so clearing it
	/// through either one frees the cell.
	/// </summary>
	class CellMarker {
		public bool filled;
	}
	private Dictionary<int, Dictionary<int, CellMarker>> cells = new Dictionary<int, Dictionary<int, CellMarker>>();
	public Dictionary<string, Spawner> spawners = new Dictionary<string, Spawner>();
	private Dictionary<string, List<CellMarker>> spawnMarkers = new Dictionary<string, List<CellMarker>>();

	public void Initialize() {
		if (!initialized) {
			initialized = true;
			for (int i = 0; i < columns; i++) {
				Dictionary<int, CellMarker> row = new Dictionary<int, CellMarker>();
				cells.Add(i, row);
				for (int j = 0; j < rows; j++) {
					row.Add(j, new CellMarker());
				}
			}
		}
	}

	public bool AddSpawner(Spawner spawner, float width, float height, float depth, Quaternion rotation, float scale, float maxWidth, float maxHeight, float maxDepth, Vector3 newMin, Vector3 newMax) {
		// On a vertical page the grid's rows stand for height; otherwise they stand for depth.
		float cellDepth = (vertical ? maxHeight : maxDepth);
		for (int j = 0; j < rows; j++) {
			// Stop early if too tall
			if (j + (cellDepth / cellSize) > rows) {
				break;
			}
			for (int i = 0; i < columns; i++) {
				// Stop early if too wide
				if (i + (maxWidth / cellSize) > columns) {
					break;
				}
				bool fits = true;
				List<CellMarker> markers = new List<CellMarker>();
				// Each step covers one cell; e.g. maxWidth 10 with cellSize 5 visits k = 0 and 1.
				// Markers gathered before a filled cell is hit are discarded along with the list.
				for (int k = 0; fits && k * cellSize < maxWidth; k++) {
					if (i + k >= columns) {
						break;
					}
					for (int l = 0; fits && l * cellSize < cellDepth; l++) {
						if (j + l >= rows) {
							fits = false;
							break;
						}
						CellMarker marker = cells[i + k][j + l];
						if (marker.filled) {
							fits = false;
						}
						markers.Add(marker);
					}
				}
				if (fits) {
					foreach (CellMarker marker in markers) {
						marker.filled = true;
					}
					// Footprints are rounded up to whole cells, so half the spare room centres the
					// object; e.g. maxWidth 10 and width 7 shift x by 1.5.
					Vector3 modify = new Vector3(maxWidth > width ? maxWidth - width : 0f, 0f, 0f);
					if (vertical) {
						modify.y = maxHeight > height ? -maxHeight + height : 0f;
					}
					else {
						modify.z = maxDepth > depth ? -maxDepth + depth : 0f;
					}
					modify *= 0.5f;

					spawner.transform.parent = transform;
                    if (vertical) {
                        // Rows step down in y on a vertical page and back in z otherwise;
                        // subtracting the bounds' corner values lines the object's corner up with
                        // the cell's corner.
                        spawner.transform.localPosition = offset +
                                                          modify +
                                                          new Vector3(-newMin.x + i * cellSize,
                                                                      -newMax.y - j * cellSize,
                                                                      -newMax.z);
                    }
                    else {
                        spawner.transform.localPosition = offset +
                                                          modify +
                                                          new Vector3(-newMin.x + i * cellSize,
                                                                      -newMin.y,
                                                                      -newMax.z - j * cellSize);
                    }
					spawner.transform.localRotation = rotation;
					spawner.transform.localScale = Vector3.one * scale;

					// Dictionary.Add throws if this name is already on the page.
					spawners.Add(spawner.spawnable.spawnableName, spawner);
					spawnMarkers.Add(spawner.spawnable.spawnableName, markers);

					return true;
				}
			}
		}
		return false;
	}

	public bool RemoveSpawner(string spawnName) {
		if (spawners.ContainsKey(spawnName)) {
			Spawner spawner = spawners[spawnName];
			spawners.Remove(spawnName);
			Destroy(spawner.gameObject);
			List<CellMarker> markers = spawnMarkers[spawnName];
			spawnMarkers.Remove(spawnName);

			foreach (CellMarker marker in markers) {
				marker.filled = false;
			}

			return true;
		}
		return false;
	}
}
