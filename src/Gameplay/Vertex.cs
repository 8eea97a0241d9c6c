using Sirenix.OdinInspector;

using System;
using System.Collections;
using System.Collections.Generic;

using TMPro;

using UnityEngine;
using UnityEngine.Serialization;

namespace Gameplay
{
    /// <summary>
    /// Граф, соответствующий отдельной области, либо дороге, либо лугу, либо полю. Имеет N ребер.
    /// </summary>
    public class Vertex : MonoBehaviour
    {
        public Graph Graph;

        [HideInInspector]
        public Tile tile;

        [SerializeField]
        protected AreaType type;

        [SerializeField, FormerlySerializedAs("edgeCount"), Range(1, 5)]
        protected int maxEdgeCount;

        private HashSet<Vertex> edges = new HashSet<Vertex>();

        public SpriteRenderer sr;
        private Meeple meeple;
        public SpriteRenderer background;
        public SpriteRenderer outline;

        /// <summary>
        /// Shared by all areas and only ever incremented, so every area created in a run gets a
        /// distinct ID starting at 1000.
        /// </summary>
        private static int idGen = 1000;
        public int ID { get; protected set; }

        [SerializeField]
        private TextMeshProUGUI edgesText;

        public LineRenderer linePrefab;
        private List<LineRenderer> edgesLines = new List<LineRenderer>();
        public SerializableDictionary<AreaType, Material> areaTypesMaterials;
        public AreaType Type { get => type; protected set => type = value; }
        public int MaxEdgeCount { get => maxEdgeCount; protected set => maxEdgeCount = value; }
        /// <summary>
        /// Ranges from maxEdgeCount down to zero as neighbours are joined, for example 4 - 1 = 3
        /// with one edge on a four-edge area.
        /// </summary>
        public int EdgesLeft => maxEdgeCount - edges.Count;

        public bool Initialized { get; protected set; }
        /// <summary>
        /// Complete when every edge slot is used, for example a road with a maximum of 2 and both
        /// neighbours attached.
        /// </summary>
        public virtual bool IsComplete => edges.Count == maxEdgeCount;

        private void Awake()
        {
            // Каждое поле, дорога и квадрат луга имеет свой ID, чтобы обьединять пустые клетки в графы
            ID = idGen++;
        }

        #region monoBehaviour
        private void Start()
        {
            // Деактивируем, чтобы показать игроку, что клетка свободна для хода
            // Для этого нужно чтобы Tile.HideEmptyCells был вызван ПОЗЖЕ, чем Tile.InitInstance
            outline.gameObject.SetActive(false);
        }

        private void OnMouseEnter()
        {
            Graph.Select();
        }

        private void OnMouseExit()
        {
            Graph.Deselect();
        }

        private void OnMouseUpAsButton()
        {
            // Shows the ID of the whole group, not of this area, so areas joined into one group
            // all show the same number.
            edgesText.text = Graph.ID.ToString();
            // The text is UI, so the area's world position is turned into screen coordinates
            // before the label is placed.
            edgesText.transform.position = Camera.main.WorldToScreenPoint(transform.position);
            edgesText.gameObject.SetActive(true);
        }
        #endregion

        /// <summary>
        /// Инициализация вершины в игровом поле
        /// </summary>
        public virtual void InitInstance(Tile tile)
        {
            this.tile = tile;
            Initialized = true;
        }

        /// <summary>
        /// Добавление ребра к графу
        /// </summary>
        public void AddEdge(Vertex other)
        {
            // Edges live in a set, so adding the same neighbour twice counts once and EdgesLeft
            // does not drop below what the set holds.
            edges.Add(other);
        }

        public void AddMeeple(Meeple meepleToAdd)
        {
            // The piece is kept on this area and also handed to the group, so claim checks on the
            // group see it.
            meeple = meepleToAdd;
            Graph.AddMeeple(meepleToAdd);
        }

        /// <summary>
        /// Orders areas by ID; null sorts before any area and any other object type throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;

            Vertex other = obj as Vertex;
            if (other != null)
                return ID.CompareTo(other.ID);
            else
                throw new ArgumentException("Object is not a Vertex");
        }

        public void Visualize()
        {
        }
        /// <summary>
        /// Старая версия, когда граф был лишь дорогой/полем
        /// </summary>
        private void VisualizeEdge(Vertex other)
        {
            LineRenderer line = Instantiate(this.linePrefab.gameObject, transform).GetComponent<LineRenderer>();
            line.SetPosition(0, this.transform.position);
            line.SetPosition(1, other.transform.position);
            line.material = areaTypesMaterials[this.type];
            edgesLines.Add(line);
            line.gameObject.SetActive(false);
        }

        /// <summary>
        /// Подсветить как действие на наведенной игровой клетке 
        /// </summary>
        public void ShowAvailable()
        {
            // Red means the group already holds a piece, green means it can still be claimed.
            sr.color = Graph.IsTaken ? Color.red : Color.green;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Вернуть цвет игровой клетке 
        /// </summary>
        public void HideAvailable()
        {
            gameObject.SetActive(false);
            this.background.gameObject.SetActive(false);
            sr.color = areaTypesMaterials[this.Type].color;
            // After the background is destroyed, Select and Deselect skip their background steps
            // through the null checks.
            Destroy(background.gameObject); // background нужен только для того, чтобы отрисовать сразу поверх клетки
        }

        public void Show()
        {
            Visualize();
            this.gameObject.SetActive(true);
            // The Tiles layer makes the area receive mouse events again.
            this.gameObject.layer = LayerMask.NameToLayer("Tiles");
            foreach (LineRenderer line in edgesLines)
            {
                line.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Скрывает, чтобы клетка не раесматривалась как возможный ход
        /// </summary>
        public void Hide()
        {
            gameObject.SetActive(false);
            // Moving to this layer keeps hidden areas out of mouse raycasts, so they cannot be
            // hovered or clicked.
            this.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            foreach (LineRenderer line in edgesLines)
            {
                line.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Выделить ячейку на куче в общих подсказках
        /// </summary>
        public void Select()
        {
            if (background != null) sr.color = areaTypesMaterials[this.Type].color;
            if (background != null) background.gameObject.SetActive(false);
            outline.gameObject.SetActive(true);
            // The Outline sorting layer draws the selected area above its neighbours; Deselect
            // puts it back on Meeples.
            outline.sortingLayerName = "Outline";
            sr.sortingLayerName = "Outline";
        }

        public void Deselect()
        {
            if (background != null) sr.color = Graph.IsTaken ? Color.red : Color.green;
            if (background != null) background.gameObject.SetActive(true);
            outline.gameObject.SetActive(false);
            outline.sortingLayerName = "Meeples";
            sr.sortingLayerName = "Meeples";
            // A failure here is swallowed to let deselection finish.
            try
            {
                edgesText.gameObject.SetActive(false);
            }
            catch { }
        }
        /// <summary>
        /// Lists the area types offered in the inspector dropdown.
        /// </summary>
        private IList<ValueDropdownItem<AreaType>> ValuesFunction()
        {
            var result = new ValueDropdownList<AreaType>();
            result.Add(AreaType.Meadow.ToString(), AreaType.Meadow);
            result.Add(AreaType.Field.ToString(), AreaType.Field);
            result.Add(AreaType.Road.ToString(), AreaType.Road);
            result.Add(AreaType.Yard.ToString(), AreaType.Yard);
            return result;
        }
    }
}
