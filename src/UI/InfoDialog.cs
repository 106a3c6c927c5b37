// A message dialog; its button raises InfoDialogClickEvent and hides it.
using System;
using UnityEngine;
using UnityEngine.UI;

public class InfoDialog : MonoBehaviour
{
    public class InfoDialogEventArgs : EventArgs
    {
    }

    public event EventHandler<InfoDialogEventArgs> InfoDialogClickEvent;

    public Text titleText;
    public Text messageText;
    public Button okBtn;

    /// <summary>
    /// Awake runs on the first activation, so the listener is in place before the button can first
    /// be clicked, even when showDialog is what activates the object.
    /// </summary>
    void Awake()
    {
        okBtn.onClick.AddListener(OnOk);
    }

    public void showDialog(string title, string message)
    {
        gameObject.SetActive(true);
        titleText.text = title;
        messageText.text = message;
    }

    /// <summary>
    /// Handlers run while the dialog is still active. It is hidden after they return, even if a
    /// handler called showDialog.
    /// </summary>
    private void OnOk()
    {
        if (InfoDialogClickEvent != null)
        {
            InfoDialogClickEvent(this, new InfoDialogEventArgs());
        }
        gameObject.SetActive(false);
    }
}
