/*
 * Drives a draggable in-game panel for editing one portal's tag, password, outbound destination
 * and destination password. Initialize creates one host object under Jotunn's front GUI canvas,
 * and its Awake builds every widget once and hides the panel. Show reads the portal's stored data
 * from its ZDO and lays out rows according to the password, target-selection and energy settings.
 * It fills the dropdown with the other portals, sorted by horizontal distance, and blocks game
 * input. While the panel is open, UpdateStatus refreshes weight, distance, energy and warnings and
 * gates the save button; OnSaveClicked writes the fields back and Hide closes the panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using ValleRex.XpandedPortal.Configuration;
using ValleRex.XpandedPortal.Data;
using ValleRex.XpandedPortal.Energy;
using ValleRex.XpandedPortal.Patches;

namespace ValleRex.XpandedPortal.UI
{
    /// <summary>
    /// One instance lives on a host object created by Initialize. Its widgets are built once and
    /// then only repositioned, refilled and shown or hidden each time a portal is opened.
    /// </summary>
    public class PortalConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, which Unity runs inside AddComponent for an active object, and
        /// assigned again by Initialize with the same component.
        /// </summary>
        public static PortalConfigPanel Instance { get; private set; }

        /// <summary>
        /// Stays null if BuildUI ran before Jotunn's GUI was ready; Show checks for this and tries
        /// to build again.
        /// </summary>
        private GameObject _rootPanel;
        private RectTransform _rootRect;
        /// <summary>
        /// The portal being edited. Hide sets it to null, which makes UpdateStatus return at once
        /// and makes OnSaveClicked only close the panel.
        /// </summary>
        private TeleportWorld _currentPortal;
        /// <summary>
        /// Kept in the same order as the dropdown minus its first entry: option i+1 is portal i,
        /// because option 0 is the "None" choice. UpdateStatus and OnSaveClicked both depend on
        /// this offset.
        /// </summary>
        private List<PortalInfo> _availablePortals = new List<PortalInfo>();

        // UI Elements
        private Text _titleText;
        private Text _tagLabel;
        private InputField _tagInput;
        private Text _passLabel;
        private InputField _passwordInput;
        private Text _targetLabel;
        private Dropdown _targetDropdown;
        private Text _outPassLabel;
        private InputField _outboundPasswordInput;
        private Text _distanceText;
        private Text _energyText;
        private Text _weightText;
        private Text _statusText;
        /// <summary>
        /// Collects Time.deltaTime between throttled status refreshes.
        /// </summary>
        private float _uiUpdateTimer;

        private Button _saveButton;
        private Button _cancelButton;

        /// <summary>
        /// Returns without creating anything when Jotunn's GUIManager or its front canvas is not
        /// ready, so a later call can still succeed. Once Instance is set, further calls do
        /// nothing.
        /// </summary>
        public static void Initialize()
        {
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;

            // Prevents a second host object and a second set of widgets.
            if (Instance != null) return;

            var uiObj = new GameObject("PortalTweaks_UIHandler");
            // Passing false keeps the new object's local transform instead of preserving its world
            // position under the canvas.
            uiObj.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            // AddComponent runs Awake here, so the widgets exist before this call returns.
            Instance = uiObj.AddComponent<PortalConfigPanel>();
        }

        private void Awake()
        {
            Instance = this;
            // If the GUI is not ready yet, BuildUI leaves _rootPanel null and Show retries it.
            BuildUI();
        }

        private void Update()
        {
            // Polling happens only while the panel is open; when it is hidden, no input is read
            // and no status work is done.
            if (_rootPanel != null && _rootPanel.activeSelf)
            {
                // Escape closes the panel, and the return skips the refresh because Hide has just
                // cleared _currentPortal.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    Hide();
                    return;
                }

                // Real-time dynamic updates for energy, weight, and distance constraints
                _uiUpdateTimer += Time.deltaTime;
                // Throttles refreshes to four per second. At 60 fps that is roughly every 15
                // frames. The timer resets to zero, so any leftover fraction of a frame is
                // dropped.
                if (_uiUpdateTimer >= 0.25f)
                {
                    _uiUpdateTimer = 0f;
                    UpdateStatus();
                }
            }
        }

        /// <summary>
        /// All widgets are anchored at the panel's top centre, so a negative y moves an element
        /// down from the top edge. The positions set here are defaults for the two-column layout;
        /// Show repositions every row each time the panel opens.
        /// </summary>
        private void BuildUI()
        {
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;

            // 1. Root wooden panel
            _rootPanel = GUIManager.Instance.CreateWoodpanel(
                parent: this.transform,
                anchorMin: new Vector2(0.5f, 0.5f),
                anchorMax: new Vector2(0.5f, 0.5f),
                position: Vector2.zero,
                width: 580,
                height: 360,
                draggable: true
            );
            // A fixed name makes the panel easy to find in the scene hierarchy.
            _rootPanel.name = "PortalTweaks_ConfigPanel";
            // Show writes sizeDelta on this rect to fit the panel height to the rows that are
            // visible.
            _rootRect = _rootPanel.GetComponent<RectTransform>();

            // 2. Title
            var titleObj = GUIManager.Instance.CreateText(
                text: "PORTAL CONFIGURATION",
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0f, -25f),
                font: GUIManager.Instance.AveriaSerifBold,
                fontSize: 19,
                color: GUIManager.Instance.ValheimOrange,
                outline: true,
                outlineColor: Color.black,
                width: 400f,
                height: 28f,
                addContentSizeFitter: false
            );
            // Kept so Show can switch the heading for stone portals.
            _titleText = titleObj.GetComponent<Text>();
            _titleText.alignment = TextAnchor.MiddleCenter;

            // 3. Portal Tag
            _tagLabel = CreateTextElement("Portal Tag", new Vector2(-140f, -55f), 250f);
            var inputTag = GUIManager.Instance.CreateInputField(
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(-140f, -85f),
                contentType: InputField.ContentType.Standard,
                placeholderText: "Enter portal tag...",
                fontSize: 15,
                width: 250f,
                height: 32f
            );
            // Show fills this with the stored tag, and OnSaveClicked reads it back trimmed.
            _tagInput = inputTag.GetComponent<InputField>();

            // 4. Portal Password (overview)
            _passLabel = CreateTextElement("Portal Password", new Vector2(140f, -55f), 250f);
            var inputPass = GUIManager.Instance.CreateInputField(
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(140f, -85f),
                contentType: InputField.ContentType.Standard,
                placeholderText: "None (Unprotected)",
                fontSize: 15,
                width: 250f,
                height: 32f
            );
            // The portal's own password. It is written to the portal on save but is not checked in
            // this panel.
            _passwordInput = inputPass.GetComponent<InputField>();

            // 5. Outbound Target Selection (Dropdown)
            _targetLabel = CreateTextElement("Outbound Destination", new Vector2(-140f, -125f), 250f);
            var dropdownObj = GUIManager.Instance.CreateDropDown(
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(-140f, -155f),
                fontSize: 14,
                width: 250f,
                height: 32f
            );
            // Entries are filled in Show. Entry 0 is always the unconnected choice.
            _targetDropdown = dropdownObj.GetComponent<Dropdown>();
            // Selecting a destination re-evaluates at once, so the save button's state follows the
            // choice without waiting for the timer.
            _targetDropdown.onValueChanged.AddListener((int _) => UpdateStatus());

            // 6. Destination Password (Outbound PIN)
            _outPassLabel = CreateTextElement("Destination Password", new Vector2(140f, -125f), 250f);
            var inputOutPass = GUIManager.Instance.CreateInputField(
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(140f, -155f),
                contentType: InputField.ContentType.Standard,
                placeholderText: "Password for target...",
                fontSize: 15,
                width: 250f,
                height: 32f
            );
            _outboundPasswordInput = inputOutPass.GetComponent<InputField>();
            // Each keystroke re-runs the destination password check, so the save button unlocks as
            // soon as the password matches.
            _outboundPasswordInput.onValueChanged.AddListener((string _) => UpdateStatus());

            // 7. Distance Display Text
            var distObj = GUIManager.Instance.CreateText(
                text: "",
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0f, -198f),
                font: GUIManager.Instance.AveriaSerif,
                fontSize: 14,
                color: Color.white,
                outline: true,
                outlineColor: Color.black,
                width: 520f,
                height: 22f,
                addContentSizeFitter: false
            );
            // Shows the distance to the chosen destination and whether it is outside the
            // configured limits.
            _distanceText = distObj.GetComponent<Text>();
            _distanceText.alignment = TextAnchor.MiddleCenter;

            // 8. Energy Display Text
            var energyObj = GUIManager.Instance.CreateText(
                text: "",
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0f, -220f),
                font: GUIManager.Instance.AveriaSerif,
                fontSize: 14,
                color: Color.white,
                outline: true,
                outlineColor: Color.black,
                width: 520f,
                height: 22f,
                addContentSizeFitter: false
            );
            _energyText = energyObj.GetComponent<Text>();
            _energyText.alignment = TextAnchor.MiddleCenter;

            // 9. Weight Display Text
            var weightObj = GUIManager.Instance.CreateText(
                text: "",
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0f, -220f),
                font: GUIManager.Instance.AveriaSerif,
                fontSize: 14,
                color: Color.white,
                outline: true,
                outlineColor: Color.black,
                width: 520f,
                height: 22f,
                addContentSizeFitter: false
            );
            _weightText = weightObj.GetComponent<Text>();
            _weightText.alignment = TextAnchor.MiddleCenter;

            // 10. Constraint Warning / Status Text
            var statusObj = GUIManager.Instance.CreateText(
                text: "",
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0f, -244f),
                font: GUIManager.Instance.AveriaSerif,
                fontSize: 14,
                color: Color.yellow,
                outline: true,
                outlineColor: Color.black,
                width: 520f,
                height: 22f,
                addContentSizeFitter: false
            );
            // Collects warnings, joined by newlines when there are several.
            _statusText = statusObj.GetComponent<Text>();
            _statusText.alignment = TextAnchor.MiddleCenter;

            // 11. Save Button
            var saveObj = GUIManager.Instance.CreateButton(
                text: "Save & Connect",
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(-80f, -288f),
                width: 140f,
                height: 36f
            );
            _saveButton = saveObj.GetComponent<Button>();
            // Save has no separate confirmation step; clicking it writes the portal data
            // immediately.
            _saveButton.onClick.AddListener(OnSaveClicked);

            // 12. Cancel Button
            var cancelObj = GUIManager.Instance.CreateButton(
                text: "Cancel",
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(80f, -288f),
                width: 140f,
                height: 36f
            );
            _cancelButton = cancelObj.GetComponent<Button>();
            // Cancel discards edits, because the field values are only written back in
            // OnSaveClicked.
            _cancelButton.onClick.AddListener(Hide);

            // The panel starts hidden and is only made visible at the end of a successful Show.
            _rootPanel.SetActive(false);
        }

        /// <summary>
        /// Must run after _rootPanel is assigned, because labels are parented to it. LowerLeft
        /// alignment places the label text at the bottom of its 24-unit box, just above the field
        /// beneath it.
        /// </summary>
        private Text CreateTextElement(string text, Vector2 pos, float width)
        {
            var obj = GUIManager.Instance.CreateText(
                text: text,
                parent: _rootPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: pos,
                font: GUIManager.Instance.AveriaSerif,
                fontSize: 14,
                color: Color.white,
                outline: true,
                outlineColor: Color.black,
                width: width,
                height: 24f,
                addContentSizeFitter: false
            );
            var txt = obj.GetComponent<Text>();
            txt.alignment = TextAnchor.LowerLeft;
            return txt;
        }

        /// <summary>
        /// Opens the panel for the given portal and loads its stored values. If anything needed is
        /// missing, the method returns and the panel stays hidden.
        /// </summary>
        public void Show(TeleportWorld portal)
        {
            if (_rootPanel == null)
            {
                // Covers the case where Awake ran before Jotunn's GUI existed.
                BuildUI();
            }

            _currentPortal = portal;
            // If there is no portal or the UI could not be built, the panel is not opened.
            if (_currentPortal == null || _rootPanel == null || _rootRect == null) return;

            var zView = _currentPortal.GetComponent<ZNetView>();
            // The portal's data is read from its ZDO, which is only available through a valid
            // network view.
            if (zView == null || !zView.IsValid()) return;

            var pInfo = PortalDataManager.FromZDO(zView.GetZDO());
            // Without stored portal info there is nothing to edit, so the panel is not opened.
            if (pInfo == null) return;

            // Adjust Title for Stone Portal
            if (_titleText != null)
            {
                // The rest of the layout is identical for both portal kinds; only the heading
                // changes.
                _titleText.text = ModConfig.IsStonePortal(_currentPortal) ? "STONE PORTAL CONFIGURATION" : "PORTAL CONFIGURATION";
            }

            bool passwordEnabled = ModConfig.EnablePasswordSystem.Value;
            bool dropdownEnabled = ModConfig.EnableTargetSelectionUI.Value;

            // Layout metrics based on combined active settings
            float panelWidth;
            float tagPassOffsetX;
            float inputWidth;

            // With passwords enabled there are two columns 250 wide at x = ±140 in a 580 panel.
            // Without them, a single centred column 290 wide sits in a 380 panel.
            if (passwordEnabled)
            {
                panelWidth = 580f;
                tagPassOffsetX = -140f;
                inputWidth = 250f;
            }
            else
            {
                panelWidth = 380f;
                tagPassOffsetX = 0f;
                inputWidth = 290f;
            }

            // Dynamic relocation and resizing of Tag components
            SetPosAndSize(_tagLabel?.rectTransform, new Vector2(tagPassOffsetX, -55f), inputWidth, 24f);
            // The tag row always uses the column offset and width chosen above, so it is centred
            // when the password column is hidden.
            SetPosAndSize(_tagInput?.GetComponent<RectTransform>(), new Vector2(tagPassOffsetX, -85f), inputWidth, 32f);

            // Password row visibility
            _passLabel?.gameObject.SetActive(passwordEnabled);
            // Hidden widgets still keep their old text; they are simply not shown.
            _passwordInput?.gameObject.SetActive(passwordEnabled);

            if (passwordEnabled)
            {
                SetPosAndSize(_passLabel?.rectTransform, new Vector2(140f, -55f), 250f, 24f);
                // The right column always uses fixed coordinates, because it only exists in the
                // two-column layout.
                SetPosAndSize(_passwordInput?.GetComponent<RectTransform>(), new Vector2(140f, -85f), 250f, 32f);
            }

            // Outbound Dropdown visibility
            _targetLabel?.gameObject.SetActive(dropdownEnabled);
            // The dropdown shares the tag row's column, so it follows the same centring rule.
            _targetDropdown?.gameObject.SetActive(dropdownEnabled);

            if (dropdownEnabled)
            {
                SetPosAndSize(_targetLabel?.rectTransform, new Vector2(tagPassOffsetX, -125f), inputWidth, 24f);
                SetPosAndSize(_targetDropdown?.GetComponent<RectTransform>(), new Vector2(tagPassOffsetX, -155f), inputWidth, 32f);
            }

            // Destination Password visibility (conditioned on both flags)
            bool showOutPass = passwordEnabled && dropdownEnabled;
            // The destination password needs both a chosen target and the password system, so it
            // appears only when both settings are on.
            _outPassLabel?.gameObject.SetActive(showOutPass);
            _outboundPasswordInput?.gameObject.SetActive(showOutPass);

            if (showOutPass)
            {
                SetPosAndSize(_outPassLabel?.rectTransform, new Vector2(140f, -125f), 250f, 24f);
                SetPosAndSize(_outboundPasswordInput?.GetComponent<RectTransform>(), new Vector2(140f, -155f), 250f, 32f);
            }

            // Resize dynamic status rows
            float currentY = dropdownEnabled ? -198f : -128f;
            // The status rows stack downward from currentY, which starts at -198 below the
            // dropdown row or at -128 when that row is hidden.
            _distanceText?.gameObject.SetActive(dropdownEnabled);
            if (dropdownEnabled && _distanceText != null)
            {
                SetPosAndSize(_distanceText.rectTransform, new Vector2(0f, currentY), panelWidth - 40f, 22f);
                currentY -= 22f;
            }

            bool energyEnabled = ModConfig.EnableEnergySystem.Value;
            // The energy row only takes up space when the energy system is enabled; otherwise the
            // rows below move up by 22.
            _energyText?.gameObject.SetActive(energyEnabled);
            if (energyEnabled && _energyText != null)
            {
                SetPosAndSize(_energyText.rectTransform, new Vector2(0f, currentY), panelWidth - 40f, 22f);
                currentY -= 22f;
            }

            // The weight row is never hidden here, so it always takes up one row.
            if (_weightText != null)
            {
                SetPosAndSize(_weightText.rectTransform, new Vector2(0f, currentY), panelWidth - 40f, 22f);
                currentY -= 22f;
            }

            if (_statusText != null)
            {
                SetPosAndSize(_statusText.rectTransform, new Vector2(0f, currentY), panelWidth - 40f, 22f);
                // Steps 32 instead of 22, leaving a 10-unit gap before the buttons.
                currentY -= 32f;
            }

            // Relocate dynamic buttons row below dynamic status rows
            SetPosAndSize(_saveButton?.GetComponent<RectTransform>(), new Vector2(-80f, currentY), 140f, 36f);
            // The buttons sit at the final currentY, right under the last status row.
            SetPosAndSize(_cancelButton?.GetComponent<RectTransform>(), new Vector2(80f, currentY), 140f, 36f);

            // Calculate precise custom wooden panel height
            float customPanelHeight = Mathf.Abs(currentY) + 55f;
            // Worked example with every setting on: the rows land at -198, -220, -242 and -264,
            // and the buttons at -296, giving a height of 296 + 55 = 351. With the dropdown and
            // energy off, the rows are at -128 and -150 and the buttons at -182, giving a height
            // of 237.
            _rootRect.sizeDelta = new Vector2(panelWidth, customPanelHeight);

            // Set values
            if (_tagInput != null) _tagInput.text = pInfo.Tag;
            // Loaded fresh on each open, so edits that were cancelled earlier do not carry over.
            if (_passwordInput != null) _passwordInput.text = pInfo.Password;
            // If the stored target portal is passworded, this prefilled value lets the check in
            // UpdateStatus pass at once.
            if (_outboundPasswordInput != null) _outboundPasswordInput.text = pInfo.OutboundPassword;

            // The portal list is rebuilt only while target selection is enabled; otherwise the
            // previous list is kept but not used.
            if (dropdownEnabled && _targetDropdown != null)
            {
                // Fetch and sort portals by distance to source portal
                _availablePortals = PortalDataManager.GetAllPortals(pInfo.Id);
                // Captured once so the sort and the labels measure from the same point.
                Vector3 myPos = _currentPortal.transform.position;

                // Sorts ascending by horizontal XZ distance, ignoring height. Each comparison
                // recomputes both distances.
                _availablePortals.Sort((PortalInfo a, PortalInfo b) => {
                    float distA = Utils.DistanceXZ(myPos, a.Position);
                    float distB = Utils.DistanceXZ(myPos, b.Position);
                    return distA.CompareTo(distB);
                });

                // Removes the previous portal's entries before adding the new ones.
                _targetDropdown.ClearOptions();

                var options = new List<Dropdown.OptionData>();
                // Entry 0 is the unconnected choice, which is why every portal index is shifted by
                // one.
                options.Add(new Dropdown.OptionData("[ None / Unconnected ]"));

                int selectedIndex = 0;
                for (int i = 0; i < _availablePortals.Count; i++)
                {
                    var p = _availablePortals[i];
                    float distance = Utils.DistanceXZ(myPos, p.Position);
                    // Any non-empty password marks the entry as locked; the password itself is
                    // never shown.
                    string lockSymbol = !string.IsNullOrEmpty(p.Password) ? " [Locked]" : "";
                    options.Add(new Dropdown.OptionData($"{p.DisplayName}{lockSymbol} ({distance:F0}m)"));

                    // Maps the stored target onto its dropdown entry. If the target is unset or no
                    // longer in the list, the selection stays at 0.
                    if (pInfo.OutboundTarget != ZDOID.None && pInfo.OutboundTarget == p.Id)
                    {
                        selectedIndex = i + 1;
                    }
                }

                _targetDropdown.AddOptions(options);
                // Setting the value fires onValueChanged when it differs from the current one,
                // which runs UpdateStatus early. The explicit call below covers the case where it
                // does not change.
                _targetDropdown.value = selectedIndex;
            }

            // Fills the status text before the panel appears, so the first visible frame is
            // already current.
            UpdateStatus();

            _rootPanel.SetActive(true);
            // Stops game controls from reacting to typing in the fields; Hide releases this.
            GUIManager.BlockInput(true);
        }

        /// <summary>
        /// Returns silently for a null rect, which lets callers pass ?. results. Resetting the
        /// anchors makes pos an offset from the panel's top centre, matching BuildUI.
        /// </summary>
        private static void SetPosAndSize(RectTransform rt, Vector2 pos, float width, float height)
        {
            if (rt == null) return;
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Can be called whether or not the panel was ever built.
        /// </summary>
        public void Hide()
        {
            if (_rootPanel != null)
            {
                _rootPanel.SetActive(false);
            }
            GUIManager.BlockInput(false);
            // Clearing the portal stops both the timed refresh and saving until Show runs again.
            _currentPortal = null;
        }

        /// <summary>
        /// Only the distance limits and the destination password check set canSave to false.
        /// Proximity interference and teleport sickness add warnings to the text but leave the save
        /// button enabled.
        /// </summary>
        private void UpdateStatus()
        {
            if (_currentPortal == null) return;

            bool passwordEnabled = ModConfig.EnablePasswordSystem.Value;
            bool dropdownEnabled = ModConfig.EnableTargetSelectionUI.Value;

            // Update Carry Weight Display (Always display current player carry weight)
            if (_weightText != null)
            {
                // The weight row is skipped when there is no local player or inventory, so it
                // keeps its last text.
                var player = Player.m_localPlayer;
                if (player != null && player.GetInventory() != null)
                {
                    float totalWeight = player.GetInventory().GetTotalWeight();
                    float maxWeight = ModConfig.GetMaxWeight(_currentPortal);

                    // Red is used only when the weight limit is enabled; otherwise the same
                    // numbers are shown in grey even above the maximum.
                    if (ModConfig.EnableMaxWeightLimit.Value && totalWeight > maxWeight)
                    {
                        _weightText.text = $"<color=red>Carry Weight: {totalWeight:F0} / {maxWeight:F0} lbs (Overweight)</color>";
                    }
                    else
                    {
                        _weightText.text = $"<color=#cccccc>Carry Weight: {totalWeight:F0} / {maxWeight:F0} lbs</color>";
                    }
                }
            }

            bool canSave = true;
            string statusMsg = "";
            // Stays null when no destination is selected, and the energy cost below is computed
            // without a distance in that case.
            float? totalDist = null;

            // Distance and Destination password verification
            if (dropdownEnabled && _targetDropdown != null)
            {
                int val = _targetDropdown.value;
                // The value is 1-based over _availablePortals because of the "None" entry. For
                // example, value 3 means portal index 2; the bounds check prevents reading past
                // the list.
                if (val > 0 && (val - 1) < _availablePortals.Count)
                {
                    var target = _availablePortals[val - 1];
                    float dist = Utils.DistanceXZ(_currentPortal.transform.position, target.Position);
                    // Recorded for the energy cost, which is charged for the distance to this
                    // target.
                    totalDist = dist;

                    if (_distanceText != null)
                    {
                        float maxDist = ModConfig.GetMaxDistance(_currentPortal);
                        float minDist = ModConfig.GetMinDistance(_currentPortal);

                        // The maximum limit is checked first, so if a target somehow breaks both
                        // limits, the "too far" message is the one shown.
                        if (ModConfig.EnableDistanceLimit.Value && dist > maxDist)
                        {
                            _distanceText.text = $"<color=red>Distance: {dist:F0}m (Exceeds {maxDist:F0}m limit)</color>";
                            statusMsg = "Destination is too far away!";
                            canSave = false;
                        }
                        else if (ModConfig.EnableMinDistanceLimit.Value && dist < minDist)
                        {
                            _distanceText.text = $"<color=red>Distance: {dist:F0}m (Below {minDist:F0}m limit)</color>";
                            statusMsg = "Destination is too close!";
                            canSave = false;
                        }
                        else
                        {
                            _distanceText.text = $"<color=#80c0ff>Distance to target: {dist:F0}m</color>";
                        }
                    }

                    // Password comparison
                    if (passwordEnabled)
                    {
                        string inputOutPass = _outboundPasswordInput != null ? _outboundPasswordInput.text.Trim() : "";
                        // If the check fails, saving is blocked and the failure message replaces
                        // any distance message.
                        if (!PortalDataManager.ValidatePasswordMatch(target.Password, inputOutPass, out _))
                        {
                            statusMsg = "<color=red>Destination is password-protected! Incorrect password.</color>";
                            canSave = false;
                        }
                        else if (!string.IsNullOrEmpty(target.Password))
                        {
                            // The success message appears only for protected targets, so
                            // unprotected targets leave statusMsg unchanged.
                            statusMsg = "<color=#80ff80>Destination password matched.</color>";
                        }
                    }
                }
                else if (_distanceText != null)
                {
                    // With value 0, saving proceeds with no target, and the distance row explains
                    // that the portal will be unlinked.
                    _distanceText.text = "<color=#aaaaaa>No destination selected (Portal will be unlinked).</color>";
                }
            }
            else if (_distanceText != null)
            {
                // Clears leftover text when target selection is turned off.
                _distanceText.text = "";
            }

            // Energy Cost Calculation and Shortfall Checks
            if (ModConfig.EnableEnergySystem.Value && _energyText != null)
            {
                // If no energy data can be read, the energy row keeps whatever text it had.
                if (EnergyManager.GetCurrentEnergy(_currentPortal, out float current, out float max, out float regen))
                {
                    var player = Player.m_localPlayer;
                    // A null totalDist is passed through when no destination is chosen.
                    float cost = EnergyManager.CalculateTeleportCost(player, _currentPortal, out _, out string breakdownText, totalDist);

                    // When the portal holds enough energy, only the cost and its breakdown are
                    // shown.
                    if (current >= cost)
                    {
                        _energyText.text = $"<color=#ffd700>Portal Energy: {current:F0} / {max:F0} (+{regen:F1}/s) | Jump Cost: {cost:F0} ({breakdownText})</color>";
                    }
                    else
                    {
                        // Portal has insufficient energy to fulfill execution cost
                        var lowBehavior = ModConfig.LowEnergyAction.Value;
                        // In this mode a shortfall does not block travel; the shortfall is turned
                        // into extra sickness time instead.
                        if (lowBehavior == LowEnergyBehavior.ExtendSickness)
                        {
                            // Example: a cost of 120 with 80 stored passes a shortfall of 40.
                            float extraSickness = EnergyManager.CalculateOverdraftExtraSickness(cost - current);
                            // Check if the cost registers as "Capacity Max" rather than "Energy Shortfall"
                            if (cost > max)
                            {
                                // A cost above capacity can never be met by recharging, so the
                                // reason is shown instead of a wait time.
                                string capReason = EnergyManager.GetExceedsCapacityReason(player, _currentPortal, max, totalDist);
                                _energyText.text = $"<color=#ffaa55>Portal Overdraft: {current:F0} / {max:F0} (Cost: {cost:F0} - {capReason}) (+{extraSickness:F0}s sickness)</color>";
                            }
                            else
                            {
                                // The recharge time is shown only when the cost fits within the
                                // portal's capacity.
                                float rechargeTime = EnergyManager.GetRechargeTimeRemaining(current, cost, regen);
                                _energyText.text = $"<color=#ffaa55>Portal Overdraft: {current:F0} / {max:F0} (+{extraSickness:F0}s sickness! Ready in ~{rechargeTime:F0}s)</color>";
                            }
                        }
                        else
                        {
                            // Comparison: Exceeds Max Capacity (will NEVER fit) vs Short on Energy (will fit when recharged)
                            if (cost > max)
                            {
                                // Same capacity test as the overdraft branch, shown in red without
                                // a sickness figure.
                                string capReason = EnergyManager.GetExceedsCapacityReason(player, _currentPortal, max, totalDist);
                                _energyText.text = $"<color=#ff8080>Portal Energy: {current:F0} / {max:F0} (Cost: {cost:F0} - {capReason})</color>";
                            }
                            else
                            {
                                float rechargeTime = EnergyManager.GetRechargeTimeRemaining(current, cost, regen);
                                _energyText.text = $"<color=#ff8080>Portal Energy: {current:F0} / {max:F0} (Cost: {cost:F0} - Recharging: ~{rechargeTime:F0}s)</color>";
                            }
                        }
                    }
                }
            }

            // Portal Proximity Conflict validation
            if (TeleportPatch.HasProximityConflict(_currentPortal, out float proxDist))
            {
                // The configured spacing is displayed next to the measured distance, so both
                // numbers can be compared.
                float minSpacing = ModConfig.MinDistanceBetweenPortals.Value;
                string proxMsg = $"<color=red>Interference: Portal is {proxDist:F0}m from another portal (min {minSpacing:F0}m)!</color>";
                // Appends after any distance or password message instead of replacing it.
                statusMsg = string.IsNullOrEmpty(statusMsg) ? proxMsg : statusMsg + "\n" + proxMsg;
            }

            // Player Teleportation Sickness check
            if (ModConfig.EnableTeleportSickness.Value && ModConfig.SicknessBlockTeleport.Value)
            {
                // Checked only when sickness is both enabled and set to block teleporting.
                if (ValleRex.XpandedPortal.StatusEffects.TeleportSicknessManager.HasSickness(Player.m_localPlayer, out float sickTime))
                {
                    string sickMsg = $"<color=red>Teleportation sickness active ({sickTime:F0}s remaining)!</color>";
                    statusMsg = string.IsNullOrEmpty(statusMsg) ? sickMsg : statusMsg + "\n" + sickMsg;
                }
            }

            if (_statusText != null)
            {
                // An empty message clears any earlier warnings.
                _statusText.text = statusMsg;
            }

            if (_saveButton != null)
            {
                // The result is applied on every refresh, so fixing a problem re-enables the
                // button within a quarter second or on the next edit.
                _saveButton.interactable = canSave;
            }
        }

        /// <summary>
        /// Does not repeat the distance or password checks; those take effect only through the
        /// button's interactable state set in UpdateStatus.
        /// </summary>
        private void OnSaveClicked()
        {
            if (_currentPortal == null)
            {
                // A click after the portal has been cleared only closes the panel.
                Hide();
                return;
            }

            string tag = _tagInput != null ? _tagInput.text.Trim() : "";
            string pass = _passwordInput != null ? _passwordInput.text.Trim() : "";
            // Stays ZDOID.None when target selection is off or entry 0 is chosen, and is passed on
            // as such.
            ZDOID outboundTarget = ZDOID.None;

            // Resolve outbound password
            string outPass = _outboundPasswordInput != null ? _outboundPasswordInput.text.Trim() : "";

            bool dropdownEnabled = ModConfig.EnableTargetSelectionUI.Value;
            if (dropdownEnabled && _targetDropdown != null)
            {
                int val = _targetDropdown.value;
                // Uses the same one-based mapping as UpdateStatus, so the saved target matches the
                // entry the status line checked.
                if (val > 0 && (val - 1) < _availablePortals.Count)
                {
                    outboundTarget = _availablePortals[val - 1].Id;
                }
            }

            // Save details
            PortalDataManager.SavePortal(_currentPortal, tag, pass, outboundTarget, outPass, dropdownEnabled);

            // Notify player
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                dropdownEnabled && outboundTarget != ZDOID.None ? "Portal destination routed!" : "Portal configuration saved.");

            // Closing here releases the input block and clears the portal after the save.
            Hide();
        }
    }
}
