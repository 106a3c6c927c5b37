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

    public void showDialog(string title, string message)
    {
        okBtn.onClick.RemoveListener(OnOk);
        okBtn.onClick.AddListener(OnOk);
        gameObject.SetActive(true);
        titleText.text = title;
        messageText.text = message;
    }

    private void OnOk()
    {
        if (InfoDialogClickEvent != null)
        {
            InfoDialogClickEvent(this, new InfoDialogEventArgs());
        }
        gameObject.SetActive(false);
    }
}
