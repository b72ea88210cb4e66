using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows one message at a time; Show replaces any earlier text, Close hides and clears it.
/// </summary>
public class MessageBox : MonoBehaviour
{

    public Text message;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void Show(string m)
    {
        gameObject.SetActive(true);
        message.text = m;
    }

    public void Close()
    {
        gameObject.SetActive(false);
        message.text = "";
    }
}
