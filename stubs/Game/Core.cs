// Stand-in for the game (Nivalis): Singleton<T>, the player (money, character), the clock, input, the UI manager,
// the scene manager and the camera/input-provider types that the plug-in patches.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Nivalis
{
    // The game's singleton base: one live instance per type, a component on its own GameObject, made by the game
    // (here: SampleSave) when a save loads and destroyed when it unloads.
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        static T _instance;
        public static bool InstanceExist() => _instance != null;
        public static T Instance => _instance != null ? _instance : throw new InvalidOperationException(typeof(T).Name + " does not exist");

        /// <summary>Game/host: makes the instance on a new GameObject named after the type.</summary>
        public static T Create()
        {
            var go = new GameObject(typeof(T).Name);
            Object.DontDestroyOnLoad(go);
            return _instance = go.AddComponent<T>();
        }
        /// <summary>Game/host: destroys the instance and its GameObject.</summary>
        public static void DestroyInstance()
        {
            if (_instance != null) Object.Destroy(_instance.gameObject);
            _instance = null;
        }
    }

    // ------------------------------------------------------------------ player

    public class PlayerManager : Singleton<PlayerManager>
    {
        public LocalPlayerData LocalPlayer;
    }

    /// <summary>The local player: who owns things (OwnerId), the wallet and the character in the world.</summary>
    public class LocalPlayerData : Il2CppSystem.Object
    {
        public string OwnerId;
        public string DisplayName;
        public Nivalis.InventorySystem.PlayerInventory Inventory = new();
        public PlayerCharacter Character;
    }

    /// <summary>The player's body in the world; its transform is where the player stands.</summary>
    public class PlayerCharacter : MonoBehaviour
    {
        public PlayerCharacter() { }
        public PlayerCharacter(IntPtr pointer) : base(pointer) { }
    }

    // ------------------------------------------------------------------ clock

    /// <summary>The game clock: a day number (1 = the first day, a Monday) and the time of day.</summary>
    public class TimeOfDayManager : Singleton<TimeOfDayManager>
    {
        public int Day = 1;
        public float MinuteOfDay;          // 0..1440
        /// <summary>In-game minutes that pass per real second while the game runs (0: the clock stands still).</summary>
        public float MinutesPerSecond;

        public static int GameplayGameDay => Instance.Day;
        public static int ClockHour => (int)(Instance.MinuteOfDay / 60f);
        public static int ClockMinute => (int)Instance.MinuteOfDay % 60;
        public static double TotalMinutes => Instance.Day * 1440.0 + Instance.MinuteOfDay;
        public static DayOfWeek CurrentDayOfWeek => (DayOfWeek)(Instance.Day % 7);

        /// <summary>Host: sets the clock.</summary>
        public void SetTime(int day, int hour, int minute) { Day = day; MinuteOfDay = hour * 60 + minute; }
        /// <summary>Host: moves the clock on, rolling into the next days.</summary>
        public void Advance(float minutes)
        {
            MinuteOfDay += minutes;
            while (MinuteOfDay >= 1440f) { MinuteOfDay -= 1440f; Day++; }
        }

        void Update() { if (MinutesPerSecond > 0f) Advance(Time.deltaTime * MinutesPerSecond); }
    }

    // ------------------------------------------------------------------ input, UI, scenes, camera

    public class PlayerInputManager : Singleton<PlayerInputManager>
    {
        public GameControls Input = new();
        void Awake() => Input.EnableGameplay();
    }

    public class UIManager : Singleton<UIManager>
    {
        /// <summary>True while a game menu needs the mouse pointer.</summary>
        public bool IsPointerRequired;

        void Update() => UpdateCursorState();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCursorState()
        {
            Cursor.lockState = IsPointerRequired ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = IsPointerRequired;
        }
    }


    // The game's window and panel types (the HUD theme leaves canvases holding them alone).
    public class UIWindow : MonoBehaviour { public UIWindow() { } public UIWindow(IntPtr pointer) : base(pointer) { } }
    public class UISubPanel : MonoBehaviour { public UISubPanel() { } public UISubPanel(IntPtr pointer) : base(pointer) { } }

    /// <summary>The game's look-input provider for its camera rigs.</summary>
    public class NivalisCinemachineInputProvider : Cinemachine.CinemachineInputProvider
    {
        public float Sensitivity = 1f;
        public NivalisCinemachineInputProvider() { }
        public NivalisCinemachineInputProvider(IntPtr pointer) : base(pointer) { }

        // the look axes follow the mouse
        void Update()
        {
            var d = Mouse.current != null ? Mouse.current.delta.ReadValue() : Vector2.zero;
            Axes[0] = d.x; Axes[1] = d.y;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetAxisValue(int axis) => base.GetAxisValue(axis) * Sensitivity;
    }

    /// <summary>The player's camera: the look input turns it, the mouse wheel zooms it in and out.</summary>
    public class PlayerCameraController : MonoBehaviour
    {
        public float Distance = 5f, MinDistance = 1.5f, MaxDistance = 12f, Yaw, Pitch;
        public PlayerCameraController() { }
        public PlayerCameraController(IntPtr pointer) : base(pointer) { }

        void Update()
        {
            var look = GetComponent<Cinemachine.CinemachineInputProvider>();
            if (look != null)
            {
                Yaw += look.GetAxisValue(0) * 0.1f;
                Pitch = Mathf.Clamp(Pitch - look.GetAxisValue(1) * 0.1f, -80f, 80f);
                transform.localRotation = Quaternion.Euler(Pitch, Yaw, 0f);
            }
            UpdateCameraZooming();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateCameraZooming()
        {
            float wheel = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
            if (wheel != 0f) Distance = Mathf.Clamp(Distance - wheel * 0.01f, MinDistance, MaxDistance);
        }
    }
}

namespace Nivalis.InventorySystem
{
    /// <summary>The player's wallet (whole money units).</summary>
    public class PlayerInventory : Il2CppSystem.Object
    {
        public int Money;

        /// <summary>Pays an amount (a receipt is kept); false and no change when the money isn't there.</summary>
        public bool TakeMoney(int amount)
        {
            if (amount < 0 || Money < amount) return false;
            Money -= amount;
            Receipts.Add(-amount);
            return true;
        }

        /// <summary>Adds (or, negative, removes) money without a receipt.</summary>
        public void ChangeMoneyWithoutReceipt(int delta) => Money += delta;

        /// <summary>The amounts paid through TakeMoney, oldest first.</summary>
        public readonly System.Collections.Generic.List<int> Receipts = new();
    }
}

/// <summary>The game's generated input actions (gameplay map).</summary>
public class GameControls : Il2CppSystem.Object
{
    public readonly InputActionMap GameplayControls = new("GameplayControls");
    public InputAction m_GameplayControls_Move, m_GameplayControls_Sprint, m_GameplayControls_Interact,
        m_GameplayControls_PickUp, m_GameplayControls_Place, m_GameplayControls_Throw, m_GameplayControls_Rotate,
        m_GameplayControls_Store, m_GameplayControls_Inventory, m_GameplayControls_Journal, m_GameplayControls_Map,
        m_GameplayControls_ShoppingList, m_GameplayControls_ShowMore, m_GameplayControls_PlacementMode,
        m_GameplayControls_InGameMenu, m_GameplayControls_Pause, m_GameplayControls_Scan;

    public GameControls()
    {
        foreach (var f in typeof(GameControls).GetFields())
            if (f.FieldType == typeof(InputAction))
                f.SetValue(this, GameplayControls.AddAction(f.Name.Substring("m_GameplayControls_".Length)));
    }

    public void EnableGameplay() => GameplayControls.Enable();
}

namespace Nivalis.UI
{
    // The game's item panels (the HUD theme leaves canvases holding them alone).
    public class ItemBaseInfoUI : MonoBehaviour { public ItemBaseInfoUI() { } public ItemBaseInfoUI(IntPtr pointer) : base(pointer) { } }
    public class GenericInventoryItemDisplayUI : MonoBehaviour { public GenericInventoryItemDisplayUI() { } public GenericInventoryItemDisplayUI(IntPtr pointer) : base(pointer) { } }
    public class InventoryItemDisplayUI : MonoBehaviour { public InventoryItemDisplayUI() { } public InventoryItemDisplayUI(IntPtr pointer) : base(pointer) { } }
}
