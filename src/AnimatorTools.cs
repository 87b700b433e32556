/*
 * Provides animator and screen actions for UI events to call. Set writes one bool parameter and
 * can clear every other parameter first. With auto-connection on, Start hooks a Toggle's value or
 * a Button's click to Set. CloseScreen closes the screen on this object, DestroyMe destroys the
 * object, and TriggerCallback invokes onCallback with null.
 */
using UnityEngine;
using Thea2;
using Thea2.Client;

public class AnimatorTools : MonoBehaviour
{
    public Animator animator;
    public string setThisValue;
    public bool turnOffAllOther;
    public bool useObjectName;
    public bool autoConnectToLocalButton;
    public Callback onCallback;

    public void Start()
    {
        if (autoConnectToLocalButton)
        {
            var button = GetComponent<UnityEngine.UI.Selectable>();
            if (button != null)
            {
                // A Toggle passes its new isOn to Set, while a Button always sets true; any other
                // Selectable is left unconnected.
                if(button is UnityEngine.UI.Toggle)
                {
                    var toggle = button as UnityEngine.UI.Toggle;
                    toggle.onValueChanged.AddListener(Set);
                }
                else if(button is UnityEngine.UI.Button)
                {
                    var b = button as UnityEngine.UI.Button;
                    b.onClick.AddListener(SetTrue);
                }
            }
        }
    }

    public void SetTrue()
    {
        Set(true);
    }

    public void SetFalse()
    {
        Set(false);
    }

    public void Set(bool value)
    {
        if (animator == null) { return; }
        if (turnOffAllOther)
        {
            // Every parameter not named setThisValue is set false, including the object-named one
            // when useObjectName is on, before the target is written below.
            foreach (var param in animator.parameters)
            {
                if (param.name != setThisValue)
                {
                    animator.SetBool(param.name, false);
                }
            }
        }
        // useObjectName takes precedence, so the parameter named after the GameObject is written
        // and setThisValue is ignored; with neither, nothing is set.
        if (useObjectName)
        {
            animator.SetBool(gameObject.name, value);
        }
        else if (!string.IsNullOrEmpty(setThisValue))
        {
            animator.SetBool(setThisValue, value);
        }
    }

    public void CloseScreen()
    {
        UIManager.Close(GetComponent<ScreenBase>());
    }

    public void DestroyMe()
    {
        Destroy(gameObject);
    }

    public void TriggerCallback()
    {
        if(onCallback != null)
        {
            onCallback(null);
        }
    }

}
