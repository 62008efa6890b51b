/*
 * Shows occasional parody notifications after grapple misses or traversal failures, and supplies
 * random death remarks. The first instance to wake registers itself, and the static Notify methods
 * route to it. TryShowMessage gates each call on the UI references, time not being paused, no
 * repair minigame being open, a cooldown and a random chance. A chosen message starts the panel,
 * and Update drives its alpha on unscaled time through fade-in, hold and fade-out before hiding
 * it. Each pool avoids repeating its previous pick.
 */
using UnityEngine;

/// <summary>
/// Small corporate-parody feedback layer: deliberately absurd notifications and death
/// remarks.
/// </summary>
[DisallowMultipleComponent]
public sealed class OrbitalShiftCorporateFeedback : MonoBehaviour
{
    /// <summary>
    /// Cleared in OnDestroy only by the instance that set it.
    /// </summary>
    public static OrbitalShiftCorporateFeedback Instance { get; private set; }

    [Header("Notification Frequency")]
    [Tooltip("A message is shown only for a fraction of qualifying mistakes.")]
    [Range(0f, 1f)]
    [SerializeField] private float notificationChance = 0.42f;

    [Tooltip("Minimum time between notifications, even if several failures happen quickly.")]
    [Min(1f)]
    [SerializeField] private float notificationCooldown = 14f;

    [Header("Notification UI")]
    [SerializeField] private GameObject notificationPanel;
    [SerializeField] private CanvasGroup notificationGroup;
    [SerializeField] private UnityEngine.UI.Text notificationText;
    [Min(0.5f)]
    [SerializeField] private float visibleDuration = 4.2f;
    [Min(0.05f)]
    [SerializeField] private float fadeInDuration = 0.18f;
    [Min(0.05f)]
    [SerializeField] private float fadeOutDuration = 0.65f;

    private static readonly string[] GrappleMissMessages =
    {
        "КОРПОРАТИВНОЕ ОБУЧЕНИЕ: цель находилась в пределах видимости. Это не помогло.",
        "Крюк вернулся без результата. Сотрудник — пока ещё с вами.",
        "Навигационный отдел просит сначала выбрать платформу, затем запускать оборудование.",
        "Попытка сцепления зарегистрирована. Сцепление с реальностью не подтверждено.",
        "Траектория признана творческой. Маршрут — неэффективным.",
        "Система напоминает: магнитная поверхность должна быть подходящей, а не просто красивой."
    };

    private static readonly string[] TraversalFailureMessages =
    {
        "Пожалуйста, проверяйте край платформы до того, как проверять его собой.",
        "Корпоративная система фиксирует незапланированный манёвр. Повторять не рекомендуется.",
        "Маршрут был короче на схеме. В пространстве это, к сожалению, не учитывается.",
        "Отдел безопасности напоминает: движение вперёд не гарантирует наличие пола.",
        "Вы почти нашли короткий путь. Слово «почти» внесено в отчёт.",
        "Система стабилизировала ситуацию. Вашу траекторию — нет."
    };

    private static readonly string[] DeathRemarks =
    {
        "Ваше резюме было убедительнее.",
        "Траектория впечатляющая. Результат — нет.",
        "Компания рекомендует не повторять данный манёвр.",
        "Согласно отчёту, сотрудник покинул рабочее место. Буквально.",
        "Проверка на прочность завершена. Прочность сотрудника не подтверждена.",
        "Аварийный протокол сработал штатно. Вы — не совсем.",
        "Ваш вклад в миссию учтён. Отдельной строкой — последствия.",
        "Хорошая новость: станция переживёт эту смену. О сотруднике такой уверенности нет.",
        "Служба качества просила передать: так не входило в план.",
        "Компания ценит инициативу. Особенно когда она не требует спасательной операции."
    };

    /// <summary>
    /// Static, so it persists across instances and scene loads, unlike the per-instance indices
    /// below.
    /// </summary>
    private static int lastDeathRemark = -1;
    private int lastGrappleMessage = -1;
    private int lastTraversalMessage = -1;
    /// <summary>
    /// Unscaled seconds; starting at 0 lets the first qualifying call through.
    /// </summary>
    private float nextNotificationTime;
    private float notificationStartedAt;
    private bool isShowing;

    private void Awake()
    {
        // A duplicate disables itself rather than replacing the instance; its OnDestroy then
        // leaves Instance untouched.
        if (Instance != null && Instance != this)
        {
            enabled = false;
            return;
        }

        Instance = this;

        nextNotificationTime = 0f;

        if (notificationPanel != null) notificationPanel.SetActive(false);

        // Non-interactive and not blocking raycasts, so the panel never intercepts clicks.
        if (notificationGroup != null)
        {
            notificationGroup.alpha = 0f;
            notificationGroup.interactable = false;
            notificationGroup.blocksRaycasts = false;
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    private void Update()
    {
        if (!isShowing || notificationGroup == null) return;

        // Unscaled time lets the fade continue even if timeScale drops after showing.
        float elapsed = Time.unscaledTime - notificationStartedAt;
        float fadeIn = Mathf.Clamp01(elapsed / Mathf.Max(0.05f, fadeInDuration));
        float fadeOut = elapsed <= visibleDuration
            ? 1f
            : 1f - Mathf.Clamp01((elapsed - visibleDuration) / Mathf.Max(0.05f, fadeOutDuration));

        // With the defaults 0.18, 4.2 and 0.65, alpha is 0.5 at 0.09 s and 1 at 2 s. At 4.525 s
        // the fade-out gives 1 − 0.325/0.65 = 0.5, and the panel hides at 4.85 s.
        notificationGroup.alpha = Mathf.Min(fadeIn, fadeOut);

        if (elapsed >= visibleDuration + fadeOutDuration)
            HideNotification();
    }

    public static void NotifyGrappleMiss()
    {
        if (Instance != null)
            Instance.TryShowGrappleMiss();
    }

    public static void NotifyTraversalFailure()
    {
        if (Instance != null)
            Instance.TryShowTraversalFailure();
    }

    private void TryShowGrappleMiss()
    {
        TryShowMessage(GrappleMissMessages, ref lastGrappleMessage);
    }

    private void TryShowTraversalFailure()
    {
        TryShowMessage(TraversalFailureMessages, ref lastTraversalMessage);
    }

    /// <summary>
    /// Static and independent of Instance, so it works even when no feedback component exists.
    /// </summary>
    public static string GetRandomDeathRemark()
    {
        if (DeathRemarks.Length == 0) return string.Empty;

        int index = Random.Range(0, DeathRemarks.Length);

        if (DeathRemarks.Length > 1 && index == lastDeathRemark)
        {
            // Adding an offset from 1 to Length−1 modulo Length always lands on a different index.
            // For example, with 10 remarks, a repeat of 3 and an offset of 9, the result is 12 %
            // 10 = 2.
            index = (index + Random.Range(1, DeathRemarks.Length))
                    % DeathRemarks.Length;
        }

        lastDeathRemark = index;
        return DeathRemarks[index];
    }

    private void TryShowMessage(string[] messages, ref int lastIndex)
    {
        // These checks come before the cooldown, so a blocked call while paused or during the
        // minigame does not use up the cooldown.
        if (!enabled
            || notificationPanel == null
            || notificationGroup == null
            || notificationText == null
            || Time.timeScale <= 0f
            || RepairMinigameManager.IsAnyOpen)
        {
            return;
        }

        float now = Time.unscaledTime;

        if (now < nextNotificationTime)
            return;

        // Set before the chance roll.
        nextNotificationTime = now + notificationCooldown;

        if (Random.value > notificationChance)
            return;

        int index = Random.Range(0, messages.Length);

        if (messages.Length > 1 && index == lastIndex)
        {
            index = (index + Random.Range(1, messages.Length)) % messages.Length;
        }

        lastIndex = index;
        notificationText.text = messages[index];
        notificationPanel.SetActive(true);
        // Resetting alpha and the start time restarts the fade. With a short cooldown, a new
        // message can replace one that is still showing.
        notificationGroup.alpha = 0f;
        notificationStartedAt = now;
        isShowing = true;
    }

    /// <summary>
    /// Hides the panel without touching the cooldown, so hiding early does not allow an immediate
    /// new message.
    /// </summary>
    public void HideNotification()
    {
        isShowing = false;
        if (notificationGroup != null) notificationGroup.alpha = 0f;
        if (notificationPanel != null) notificationPanel.SetActive(false);
    }
}
