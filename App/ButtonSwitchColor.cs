/*
 * Changes a button's look. SetIsGrayedOut tweens the child named Image to grey or white over 0.3
 * seconds. While the button is not grayed out, NGUI press, hover and select events show or hide
 * buttonImage by setting it white or clear.
 */
using UnityEngine;

public class ButtonSwitchColor : MonoBehaviour {
	
	
	public UISprite buttonImage;

	private bool isGrayedOut;
	
	private UIWidget _buttonImage = null;

	public void SetIsGrayedOut(bool newIsGrayedOut){

		// The Image child is looked up and cached on the first call. Without one, the grayed state
		// still changes but nothing is tweened.
		if(_buttonImage == null)
		{
			Transform image = transform.FindChild("Image");

			if(image != null)
			{
				_buttonImage = image.GetComponent<UIWidget>();
			}
		}
		// A repeated call with the same state starts no new tween.
		if(newIsGrayedOut == isGrayedOut)
		{
			return;
		}
		
		isGrayedOut = newIsGrayedOut;
		
		if(isGrayedOut)
		{
			if(_buttonImage != null)
			{
				TweenColor.Begin(_buttonImage.gameObject, 0.3f, Color.grey);
			}
		}
		else{

			if(_buttonImage != null)
			{
				TweenColor.Begin(_buttonImage.gameObject, 0.3f, Color.white);
			}
		}
	}

	
	void OnPress(bool isDown) {

		if(!isGrayedOut)
		{
			if(buttonImage != null)
			{
				 if(isDown) {

					buttonImage.color = Color.white;
				} 
				else
				{
					buttonImage.color = Color.clear;
				}
			}
		}
	}
		
	void OnHover(bool isDown) {

		if(!isGrayedOut) 
		{
			if(buttonImage != null)
			{
				if(isDown)
			   	{
					buttonImage.color = Color.white;
				} 
				else
				{
					buttonImage.color = Color.clear;

				}
			}
		}
	}
	
	/// <summary>
	/// Selection works the other way from press and hover: being selected clears the highlight.
	/// </summary>
	void OnSelect(bool selected) {

		if(!isGrayedOut)
		{
			if(buttonImage != null)
			{
				if(selected)
				{
					buttonImage.color = Color.clear;
				}
				else
				{
					buttonImage.color = Color.white;
				}
			}
		}
	}
}
