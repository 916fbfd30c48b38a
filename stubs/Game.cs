// 替身：游戏本体（Assembly-CSharp）里插件用到的类，沿用游戏的真实成员名，函数体只做最朴素的事。
// 真实游戏（角色控制、网络同步、界面）不在此处。
using Photon.Pun;
using TMPro;
using UnityEngine;

public class CharacterData
{
    public float currentStamina;
    public bool passedOut;
    public bool dead;
}

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data = new CharacterData();

    public class CharacterRefs
    {
        public PhotonView view;
        public CharacterAfflictions afflictions;
    }

    private void Awake()
    {
        refs.view = GetComponent<PhotonView>();
        refs.afflictions = GetComponent<CharacterAfflictions>();
        data.currentStamina = GetMaxStamina();
    }

    // 负面状态压低体力上限
    public float GetMaxStamina() => Mathf.Max(1f - refs.afflictions.statusSum, 0f);

    public bool UseStamina(float usage, bool useBonusStamina = true)
    {
        data.currentStamina -= usage;
        ClampStamina();
        return true;
    }

    public void ClampStamina() => data.currentStamina = Mathf.Clamp(data.currentStamina, 0f, GetMaxStamina());

    public void DieInstantly() => data.dead = true;

    private void Update()
    {
        if (this != localCharacter) return;
        ClampStamina();
        data.passedOut = refs.afflictions.shouldPassOut;
    }
}

public class CharacterAfflictions : MonoBehaviourPunCallbacks
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web }

    public float[] currentStatuses = new float[12];

    public float statusSum
    {
        get
        {
            float sum = 0f;
            foreach (float status in currentStatuses) sum += status;
            return sum;
        }
    }

    public bool shouldPassOut => statusSum > 0.99f;

    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatus = true) => currentStatuses[(int)statusType] = Mathf.Max(amount, 0f);

    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true, bool notify = true)
    {
        SetStatus(statusType, currentStatuses[(int)statusType] + amount);
        return true;
    }

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];
}

public class MenuWindow : MonoBehaviour
{
    public virtual bool openOnStart => true;
    public virtual bool closeOnUICancel => false;
    public bool isOpen { get; private set; }

    private void Start()
    {
        if (openOnStart) Open();
    }

    private void Update()
    {
        if (isOpen && closeOnUICancel && Input.GetKeyDown(KeyCode.Escape)) Close();
    }

    internal void Open()
    {
        isOpen = true;
        gameObject.SetActive(true);
    }

    internal void Close()
    {
        isOpen = false;
        gameObject.SetActive(false);
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public TextMeshProUGUI heroDayText;
}
