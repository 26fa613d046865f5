/*
 * Builds and runs the online race screen: a connect page with name, address and port fields and
 * Host/Join/Back buttons, and a lobby page with the address, rules, player list and host controls.
 * Create adds the component to a stretched rect, builds both pages and hides it until Show is
 * called. Show hooks Refresh and OnDisconnected to the current NetRace instance. Refresh picks the
 * page from that instance's Connected flag and fills the lobby texts only while connected. Host
 * and Join save the fields to PlayerPrefs, ensure a NetRace exists and call Show again so a new
 * instance gets hooked, then put any returned error in the status label that both pages share.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace NewLabyrinth
{
    /// <summary>
    /// The online race lobby screen (connect, lobby info); the menu handles visibility.
    /// </summary>
    public class OnlineMenu : MonoBehaviour
    {
        Action onClose;
        Action openOptions;
        GameObject connectPage, lobbyPage;
        InputField nameInput, addressInput, portInput;
        Text status, addressInfo, rulesText, playersText, waitingText;
        Button hostButton, startButton, optionsButton, copyButton;
        /// <summary>
        /// The NetRace whose events are hooked. Show compares against it so one instance is not
        /// hooked twice, and OnDestroy unhooks it.
        /// </summary>
        NetRace subscribed;

        public bool IsOpen => gameObject.activeSelf;

        /// <summary>
        /// The screen is built while active and then hidden. onClose runs after Back or Escape
        /// closes it, and openOptions runs from the lobby's Options button.
        /// </summary>
        public static OnlineMenu Create(Transform canvas, Action onClose, Action openOptions)
        {
            var area = UIKit.NewRect("Online", canvas);
            UIKit.Stretch(area);
            var menu = area.gameObject.AddComponent<OnlineMenu>();
            menu.onClose = onClose;
            menu.openOptions = openOptions;
            menu.Build();
            area.gameObject.SetActive(false);
            return menu;
        }

        public void Show()
        {
            gameObject.SetActive(true);
            var net = NetRace.Instance;
            // Hooks the events only when the instance differs from the one already hooked, so
            // repeated Show calls add no duplicate handlers.
            if (net != null && subscribed != net)
            {
                net.LobbyChanged += Refresh;
                net.Disconnected += OnDisconnected;
                subscribed = net;
            }
            Refresh();
            // Focus goes to Start Race for a connected host, to nothing for a connected guest, and
            // to Host when not connected. The same choice becomes MenuFocus.Fallback.
            var selected = net != null && net.Connected
                ? (net.IsHost ? startButton : null)
                : hostButton;
            UIKit.Select(selected?.gameObject);
            MenuFocus.Fallback = net != null && net.Connected
                ? (net.IsHost ? startButton.gameObject : null)
                : hostButton.gameObject;
        }

        void OnDestroy()
        {
            // Nothing was ever hooked if Show never found an instance.
            if (subscribed == null) return;
            subscribed.LobbyChanged -= Refresh;
            subscribed.Disconnected -= OnDisconnected;
        }

        void Close()
        {
            gameObject.SetActive(false);
            onClose?.Invoke();
        }

        // --- Build (layout is shared with the retro style via the UIKit.Modern flag) ---

        void Build()
        {
            if (UIKit.Modern)
                UIKit.Stretch(UIKit.Panel(transform, "Dim", new Color(0f, 0f, 0f, 0.35f)).rectTransform);
            // The card is taller in the modern style, which stacks its buttons vertically instead
            // of in a row.
            var card = UIKit.Window(transform, "Online", new Vector2(1100f, UIKit.Modern ? 960 : 900), out _);

            connectPage = UIKit.NewRect("Connect", card).gameObject;
            var connect = (RectTransform)connectPage.transform;
            UIKit.Stretch(connect);
            UIKit.Column(connect, 16, TextAnchor.UpperCenter);
            // Fields are prefilled from the values Remember saved. The port field's limit of 5
            // characters fits every value up to 65535.
            nameInput = Field(connect, "Your Name", PlayerPrefs.GetString("nl3d.netName", "Player"), 16);
            addressInput = Field(connect, "Host Address", PlayerPrefs.GetString("nl3d.netAddress", "127.0.0.1"), 64);
            portInput = Field(connect, "Port", PlayerPrefs.GetInt("nl3d.netPort", NetRace.DefaultPort).ToString(), 5);
            // This only limits what can be typed. Empty or out-of-range text still reaches Port(),
            // which falls back to the default.
            portInput.contentType = InputField.ContentType.IntegerNumber;
            var hint = UIKit.Label(connect,
                "Host: your friends connect to your address. Over the internet, forward TCP port on your router.",
                20, TextAnchor.MiddleCenter, UIKit.MutedColor, FontStyle.Italic);
            UIKit.Size(hint, 1000, 60);
            var buttons = ButtonGroup(connect, count: 3);
            hostButton = UIKit.Button(buttons, "Host", DoHost, ButtonWidth, ButtonHeight);
            UIKit.Button(buttons, "Join", DoJoin, ButtonWidth, ButtonHeight);
            UIKit.Button(buttons, "Back", Close, ButtonWidth, ButtonHeight);
            // The status label is a child of the card, not of either page, so errors and
            // disconnect reasons stay visible when the pages switch. Its anchor and pivot pin it
            // to the bottom centre.
            status = UIKit.Label(card, "", 24, TextAnchor.MiddleCenter, UIKit.TextColor);
            UIKit.Size(status, 1000, 70);
            status.rectTransform.anchorMin = status.rectTransform.anchorMax = status.rectTransform.pivot = new Vector2(0.5f, 0f);

            lobbyPage = UIKit.NewRect("Lobby", card).gameObject;
            var lobby = (RectTransform)lobbyPage.transform;
            UIKit.Stretch(lobby);
            UIKit.Column(lobby, 12, TextAnchor.UpperCenter);
            addressInfo = UIKit.Label(lobby, "", 22, TextAnchor.MiddleCenter, UIKit.MutedColor);
            UIKit.Size(addressInfo, 1000, 96);
            rulesText = UIKit.Label(lobby, "", 28, TextAnchor.MiddleCenter, UIKit.TextColor, FontStyle.Bold);
            UIKit.Size(rulesText, 1000, 44);
            playersText = UIKit.Label(lobby, "", 26, TextAnchor.UpperCenter, UIKit.TextColor);
            UIKit.Size(playersText, 1000, 250);
            waitingText = UIKit.Label(lobby, "Waiting for the host to start the race...", 22, TextAnchor.MiddleCenter, UIKit.MutedColor, FontStyle.Italic);
            UIKit.Size(waitingText, 1000, 34);
            var lobbyButtons = ButtonGroup(lobby, count: 4);
            // These buttons act on NetRace.Instance at click time. The null-conditional makes a
            // click do nothing when there is no instance.
            startButton = UIKit.Button(lobbyButtons, "Start Race", () => NetRace.Instance?.StartRace(), ButtonWidth, ButtonHeight);
            optionsButton = UIKit.Button(lobbyButtons, "Options", () => openOptions?.Invoke(), ButtonWidth, ButtonHeight);
            copyButton = UIKit.Button(lobbyButtons, "Copy Address", CopyAddress, ButtonWidth, ButtonHeight, UIKit.Modern ? 32 : 26);
            // Leave clears the status and refreshes, so the connect page returns once the instance
            // no longer reports Connected.
            UIKit.Button(lobbyButtons, "Leave", () => { NetRace.Instance?.Leave(); status.text = ""; Refresh(); }, ButtonWidth, ButtonHeight);
        }

        static float ButtonWidth => UIKit.Modern ? 600 : 230;
        static float ButtonHeight => UIKit.Modern ? 60 : 64;

        // A row with an equal 16px gap on top of the 4px cell padding.
        static Transform ButtonGroup(Transform parent, int count)
        {
            if (!UIKit.Modern)
            {
                var row = UIKit.Row(parent, 16, 76);
                row.childAlignment = TextAnchor.MiddleCenter;
                return row.transform;
            }
            UIKit.Size(UIKit.NewRect("Spacer", parent), -1, 16);
            var group = UIKit.NewRect("Buttons", parent);
            UIKit.Size(group, ButtonWidth, count * ButtonHeight + (count - 1) * 4);
            UIKit.Column(group, 4, TextAnchor.UpperCenter);
            return group;
        }

        InputField Field(Transform parent, string label, string value, int maxChars)
        {
            var row = UIKit.Row(parent, 16, 56);
            row.childAlignment = TextAnchor.MiddleCenter;
            // In the modern style the label is upper-cased and letter-spaced by 3. Overflow is
            // enabled so the wider text does not wrap inside its 260px cell.
            var l = UIKit.Label(row.transform, UIKit.Modern ? label.ToUpperInvariant() : label, 26, TextAnchor.MiddleLeft, UIKit.TextColor);
            UIKit.Size(l, 260, 52);
            if (UIKit.Modern)
            {
                l.horizontalOverflow = HorizontalWrapMode.Overflow;
                l.gameObject.AddComponent<LetterSpacing>().Spacing = 3f;
            }
            return UIKit.Input(row.transform, value, 520, 26, maxChars);
        }

        /// <summary>
        /// Falls back to NetRace.DefaultPort for text that is not a number or is outside 1–65535.
        /// For example, "0" and "70000" both give the default, while "7777" gives 7777.
        /// </summary>
        int Port() => int.TryParse(portInput.text, out var p) && p > 0 && p < 65536 ? p : NetRace.DefaultPort;

        /// <summary>
        /// The port is saved through Port(), so an invalid entry is stored as the default port.
        /// </summary>
        void Remember()
        {
            PlayerPrefs.SetString("nl3d.netName", nameInput.text);
            PlayerPrefs.SetString("nl3d.netAddress", addressInput.text);
            PlayerPrefs.SetInt("nl3d.netPort", Port());
            PlayerPrefs.Save();
        }

        void DoHost()
        {
            Remember();
            var net = NetRace.Ensure();
            // Show runs after Ensure and before Host, so an instance just created is hooked before
            // hosting starts. A null error leaves the status blank.
            Show();
            var error = net.Host(Port(), nameInput.text);
            status.text = error ?? "";
            Refresh();
        }

        void DoJoin()
        {
            Remember();
            var net = NetRace.Ensure();
            Show();
            // The status is overwritten after Join returns, either with the error or with an empty
            // string.
            status.text = "Connecting...";
            var error = net.Join(addressInput.text, Port(), nameInput.text);
            status.text = error ?? "";
            Refresh();
        }

        void OnDisconnected(string reason)
        {
            // The reason stays visible because Refresh switches back to the connect page, and the
            // status label sits outside both pages.
            status.text = reason;
            Refresh();
        }

        void Refresh()
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so an
            // event reaching a destroyed menu does nothing.
            if (this == null) return;              // also handles stale event subscribers
            var net = NetRace.Instance;
            bool connected = net != null && net.Connected;
            connectPage.SetActive(!connected);
            lobbyPage.SetActive(connected);
            if (!connected) return;

            addressInfo.text = net.IsHost ? HostInfo(net) : "Connected as " + net.MyName;
            copyButton.gameObject.SetActive(net.IsHost);
            // A host reads its own GameSettings, while a guest shows the rules tuple held by the
            // NetRace instance.
            var (mode, size, floors, rats) = net.IsHost
                ? (GameSettings.GameMode, GameSettings.MazeSize, GameSettings.Floors, GameSettings.RatCount)
                : net.Rules;
            // Floors take a plural only above 1, and rats take one unless exactly 1. For example,
            // size 21, 2 floors and 1 rat give "21 x 21 - 2 floors - 1 rat", and 0 rats give "0
            // rats".
            rulesText.text = $"{OptionsMenu.ModeName(mode)}  -  {size} x {size}  -  {floors} floor{(floors > 1 ? "s" : "")}  -  {rats} rat{(rats == 1 ? "" : "s")}";
            var sb = new StringBuilder();
            for (int i = 0; i < net.Players.Count; i++)
                sb.AppendLine(i == 0 ? net.Players[i] + "  (host)" : net.Players[i]);
            sb.Append($"\n{net.Players.Count} / {NetRace.MaxPlayers} players");
            playersText.text = sb.ToString();
            startButton.gameObject.SetActive(net.IsHost);
            optionsButton.gameObject.SetActive(net.IsHost);
            waitingText.gameObject.SetActive(!net.IsHost);
        }

        string HostInfo(NetRace net)
        {
            var local = $"{NetRace.LocalAddresses()} : {net.HostPort}";
            // Builds one message per port state. Every branch includes the same-network addresses,
            // and the default branch covers any state not listed.
            switch (net.Port)
            {
                case NetRace.PortState.Opening:
                    return $"Opening port {net.HostPort} on your router...\nSame network: {local}";
                case NetRace.PortState.Opened:
                    return $"Port opened automatically  -  friends join with  {net.PublicAddress} : {net.HostPort}\nSame network: {local}";
                case NetRace.PortState.Shared:
                    return "Your internet provider shares your address (CGNAT): friends outside your network can't reach you.\nUse a virtual LAN app (Tailscale, ZeroTier, Radmin VPN) or play on the same network: " + local;
                default:
                    return "Couldn't open the port automatically (UPnP may be off on your router).\n" +
                           $"Same network: {local}  -  otherwise forward TCP port {net.HostPort} to this PC, or use a virtual LAN app.";
            }
        }

        void CopyAddress()
        {
            var net = NetRace.Instance;
            if (net == null) return;
            // The public address is used only when the port was opened and that address is
            // non-empty. Otherwise the first comma-separated local address is used, trimmed, so a
            // list like "x, y" copies "x".
            var address = net.Port == NetRace.PortState.Opened && net.PublicAddress.Length > 0
                ? net.PublicAddress
                : NetRace.LocalAddresses().Split(',')[0].Trim(); // one address: friends paste it as-is
            GUIUtility.systemCopyBuffer = address;
            status.text = "Copied " + address;
        }

        void Update()
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            var gamepad = UnityEngine.InputSystem.Gamepad.current;
            if ((kb != null && kb.escapeKey.wasPressedThisFrame) ||
                (gamepad != null && gamepad.buttonEast.wasPressedThisFrame))
            {
                // Escape or the gamepad's east button closes the screen only from the connect
                // page. In the lobby it is ignored, so leaving requires the Leave button.
                if (connectPage.activeSelf) Close();
            }
        }
    }
}
