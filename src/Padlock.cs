/*
 * Implements a combination dial driven by Rotate: input accumulates until it passes step, then the
 * dial moves one notch, wrapping between 0 and maxValue. Each number of the combination must be
 * reached while turning in the current direction, which flips after every solved number. Turning a
 * notch the other way resets progress. After each notch, the distance to the next number sets the
 * click pitch. Solving the last number unlocks the padlock and disables its Interactable.
 */
using UnityEngine;

public class Padlock : MonoBehaviour {
    public int[] combination;
    public int maxValue;
    /// <summary>
    /// The amount of input needed to move the dial one notch.
    /// </summary>
    public float step;

    [Header("Sound")]
    public int pitchThreashold = 10;
    public float maxPitch = 5;
    public AudioClip clickSound;
    public AudioClip unlockSound;
    public AudioClip lockSound;

    private AudioSource source;



    [Header("DEBUG")]
    [SerializeField] private float currentValue;
    [SerializeField] private int currentStep;
    [SerializeField] private int nSolved;
    /// <summary>
    /// The direction, 1 or -1, in which the next number must be reached; it starts at 1.
    /// </summary>
    [SerializeField] private int dir;
    [SerializeField] private float distance;
    [SerializeField] private bool isLocked;
    public float Distance { get { return distance; } }

    

    private void Awake() {
        source = GetComponent<AudioSource>();
    }

    private void Start() {
        dir = 1;
        isLocked = true;
    }

    public void StartLockpicking() {
        if(isLocked)
            PlayerController.StartLockpicking(this);
    }

    public void Rotate(float input) {
        if(input == 0) return;
        int dIn = input > 0 ? 1 : -1;

        currentValue += input;
        // Any leftover input is dropped when a notch moves, because currentValue resets to 0.
        if(Mathf.Abs(currentValue) > step) {
            bool didUnlock = false;
            currentStep += dIn;
            // Wraps over maxValue+1 positions; for example, with maxValue 9, stepping up from 9
            // gives 0 and stepping down from 0 gives 9.
            if(currentStep < 0)
                currentStep = maxValue;
            else
                currentStep %= maxValue+1;

            currentValue = 0;
            // Checked after the notch is applied, so the reversing notch still moves the dial, and
            // its direction becomes the new one with nothing solved.
            if(dIn != dir) {
                ResetLock(dIn);
                return;
            }


            //solved step
            if(currentStep == combination[nSolved]) {
                didUnlock = true;
                PlayUnlockSound();
                nSolved++;
                dir *= -1;

                Debug.Log("Unlock step: " + nSolved+"/"+combination.Length);
                if(nSolved == combination.Length) {
                    Unlock();
                }
            }

            if(nSolved >= combination.Length) return;

            //find distance
            int targetDir = currentStep > combination[nSolved] ? -1 : 1;
            if(targetDir == dir)
                distance = Mathf.Abs(currentStep - combination[nSolved]);
            else
                distance = Mathf.Abs((currentStep + (targetDir * (maxValue + 1))) - combination[nSolved]);

            if(!didUnlock)
                PlayClickSound();
        }
    }

    private void PlayClickSound() {
        // A farther number clicks at a higher pitch; for example, with maxPitch 5, a distance of 2
        // gives 0.4, and a distance of 5 or more gives 1.
        source.pitch = Mathf.Clamp(distance / maxPitch, 0.2f, 1);
        source.PlayOneShot(clickSound);
    }
    private void PlayUnlockSound() {
        source.pitch = 1;
        source.PlayOneShot(unlockSound);
    }
    private void PlayLockSound() {
        source.pitch = 1;
        source.PlayOneShot(lockSound);
    }

    private void ResetLock(int newDir) {
        dir = newDir;
        nSolved = 0;
        Debug.Log("Reset lock");
        PlayLockSound();
    }

    private void Unlock() {
        Debug.Log("Unlock!");
        isLocked = false;
        PlayerController.ChangeState(PlayerController.State.Moving);
        GetComponent<Interactable>().SetInteractable(false);
    }
}
