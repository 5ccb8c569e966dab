/*
 * Draws one chat line, aligning it to the bot or client side and scaling it in with a short pop
 * animation when its type is set.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ChatGptUILine : MonoBehaviour
{
    public enum ChatGptLineType
    {
        Bot,
        Client
    }

    [SerializeField] private HorizontalLayoutGroup fatherLayoutGroup;
    [SerializeField] private TMP_Text textSpeaker, textContent;

    public string GetTextContent()
    {
        return textContent.text;
    }
    
    public void SetTextContent(string text)
    {
        textContent.text = text;
    }

    /// <summary>
    /// Bot lines are padded 110 on the right and pivoted bottom-left, client lines are padded on
    /// the left and pivoted bottom-right. Only one side is set, so the other side keeps its prefab
    /// value.
    /// </summary>
    public void SetLineType(ChatGptLineType type)
    {
        if (type == ChatGptLineType.Bot)
        {
            fatherLayoutGroup.padding.right = 110;
            GetComponent<RectTransform>().pivot=new Vector2(0,0);
            textSpeaker.text = "Sofia:";
        }
        else
        {
            fatherLayoutGroup.padding.left = 110;
            GetComponent<RectTransform>().pivot=new Vector2(1,0);
            textSpeaker.text = "Tu:";
        }
        StartCoroutine(StartAnimation());
    }
    
    /// <summary>
    /// The curve eases from 0 to 1 over 0.4 seconds, and an extra key of 1.1 at 0.3 seconds makes
    /// it overshoot. The final assignment snaps the scale to 1, since the last evaluated frame may
    /// stop short of the curve end.
    /// </summary>
    private System.Collections.IEnumerator StartAnimation()
    {
        float openAnimationLength = 0.4f;
        AnimationCurve startAnimationCurve = AnimationCurve.EaseInOut(0, 0, openAnimationLength, 1);
        startAnimationCurve.AddKey(openAnimationLength- 0.1f, 1.1f);
        float animationCurveDeltaTime = 0f;
        while (animationCurveDeltaTime <= openAnimationLength)
        {
            float evaluate = startAnimationCurve.Evaluate(animationCurveDeltaTime);
            transform.localScale=new Vector3(evaluate,evaluate,1);
            animationCurveDeltaTime += Time.deltaTime;
            yield return null;
        }

        transform.localScale = new Vector3(1, 1, 1);
    }
}
