/*
 * Loads and plays audio from the Sound folder under streaming assets. Effects and weather loops
 * are preloaded into name-keyed tables during the splash screen, while music and voice-over files
 * are streamed per request. Playback runs in coroutines on this object: effects and weather share
 * a pool of spare AudioSources, while music and voice-over each keep one source. Music requests
 * replace the running music coroutine, and weather and voice coroutines end or fade when the
 * shared current name changes. Volumes multiply master by the channel setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using PrinoVio;
using UnityEngine;
using DBDef;
namespace Thea2.General
{
public class AudioLibrary : MonoBehaviour{
	/// <summary>
	/// Holds sources freed by finished effects and weather loops; these are reused before new
	/// components are added.
	/// </summary>
	private Stack<AudioSource> unusedAudioSources = new Stack<AudioSource>();
	private Dictionary<string, AudioClip> sfx = new Dictionary<string, AudioClip>();
	private Dictionary<string, AudioClip> weatherSfx = new Dictionary<string, AudioClip>();
	/// <summary>
	/// Holds music owners interrupted by a different owner.
	/// </summary>
	private Stack<PlayMusic> musicStack = new Stack<PlayMusic>();
	private string sourceFolder;

	void Start(){
		instance = this;
		sourceFolder = Path.Combine(Application.streamingAssetsPath, "Sound");
	}

	private static AudioLibrary instance;
	public static AudioLibrary Get(){
		return instance;
	}

    /// <summary>
    /// This is for the splash screen to load the SFX asynchronously.
    /// </summary>
    public IEnumerator LoadingSFX()
    {
		// Both lists share one progress total, so 40 effects and 10 weather sounds step by 1/50. A
		// failed file is logged and skipped without a splash update. Until a clip loads, requests
		// for its name are ignored.
		float loaderT = Time.realtimeSinceStartup;

		SoundList list = Globals.GetInstanceFromDB<SoundList>("SOUND_LIST-SFX");
		SoundList weatherList = Globals.GetInstanceFromDB<SoundList>("SOUND_LIST-WEATHER");

		int totalCount = list.sound.Length + weatherList.sound.Length;
		string sfxFolder = Path.Combine(sourceFolder, "SFX");
		Debug.Log("Loading SFX, count: " + list.sound.Length);
		int index = 0;
		foreach (var item in list.sound)
		{
			index++;
			string path = Path.Combine(sfxFolder,item.file);
			WWW iamLocalFile = new WWW(new Uri(path).AbsoluteUri);
			yield return iamLocalFile;
			if (!string.IsNullOrEmpty(iamLocalFile.error))
			{
				Debug.LogError("[ERROR]Loading "+path+" failed with error: "+iamLocalFile.error);
				continue;
			}
            sfx[item.name] = iamLocalFile.GetAudioClip(false, false);
			yield return Splash.Update("[" + index + "/" + totalCount + "]", ((float) index)/totalCount, Splash.LoadingProcess.PreparingAudio);
		}

		foreach (var item in weatherList.sound)
		{
			index++;
			// Weather clips are read from the same SFX folder.
			string path = Path.Combine(sfxFolder,item.file);
			WWW iamLocalFile = new WWW(new Uri(path).AbsoluteUri);
			yield return iamLocalFile;
			if (!string.IsNullOrEmpty(iamLocalFile.error))
			{
				Debug.LogError("[ERROR]Loading "+path+" failed with error: "+iamLocalFile.error);
				continue;
			}
            weatherSfx[item.name] = iamLocalFile.GetAudioClip(false, false);
			yield return Splash.Update("[" + index + "/" + totalCount + "]", ((float) index)/totalCount, Splash.LoadingProcess.PreparingAudio);
		}
		Debug.Log("Loading SFX finished");
	}


	/// <summary>
	/// Stopping the old coroutine leaves musicAS at its current volume, and the new coroutine fades
	/// it out from there.
	/// </summary>
	public static void RequestMusic(PlayMusic pm){
		if(Get().musicPlaying != null){
			Get().StopCoroutine(Get().musicPlaying);
		}
		Get().musicPlaying = Get().StartCoroutine(Get().PlayingMusic(pm));
	}

	public static void RequestSFX(string playSFX){
		if(Get().sfx.ContainsKey(playSFX)){
			Get().StartCoroutine(Get().PlayingSFX(Get().sfx[playSFX]));
		}
	}

	public static void RequestWeather(string playSFX){
		// Repeating the current name does nothing. A new name, or null, makes any running loop
		// fade out, since that loop polls weatherAudio.
		if(Get().weatherAudio == playSFX)
			return;

        Get().weatherAudio = playSFX;

        if (playSFX != null && Get().weatherSfx.ContainsKey(playSFX)){
			Get().StartCoroutine(Get().PlayingWeatherLoop(playSFX));
		}
	}

    public static void RequestVO(string name)
    {
        // A different name starts a new voice coroutine, and the old one stops its clip once it
        // sees voAudio changed. The same name while still playing restarts the clip through
        // resetVO.
        if(Get().voAudio!=name)
        {
            Get().voAudio = name;
            Get().voPlaying = Get().StartCoroutine(Get().PlayingVO(name));
            return;
        }
        // if is playing the same, let it finish
        if(Get().voAS!=null && Get().voAS.isPlaying)
        {
            Get().resetVO = true;
            return;
        }
        if (Get().voPlaying == null) Get().voPlaying = Get().StartCoroutine(Get().PlayingVO(name));
    }
	public static void KillPreviousVO()
	{
		// Clearing the name stops a playing voice at its next frame and lets the same name start
		// fresh later.
		Get().voAudio = null;
    }

    private string weatherAudio, voAudio;
    private bool resetVO;
	private Coroutine musicPlaying;
	private Coroutine voPlaying;
	private AudioSource musicAS;
	private AudioSource voAS;
	private PlayMusic musicASOwner;
	/// <summary>
	/// Fades in over 100 frames, then holds at the current effect volume while weatherAudio still
	/// names this clip. It then fades out over 100 frames and returns its source to the pool.
	/// </summary>
	IEnumerator PlayingWeatherLoop(string playSFX){

		AudioClip ac = null;
		if(playSFX != null && Get().weatherSfx.ContainsKey(playSFX)){
			ac = Get().weatherSfx[playSFX];
		}
		if(ac == null)
			yield break;

		AudioSource aSource = null;
		if(unusedAudioSources.Count > 0){
			aSource = unusedAudioSources.Pop();
		} else {
			aSource = gameObject.AddComponent<AudioSource>();
		}
		aSource.clip = ac;
		aSource.volume = GetSfxVolume();
		aSource.loop = true;
		aSource.Play();


		// fade in
		for(float i = 0f; i < 1f; i+=0.01f){
			aSource.volume = GetSfxVolume() * i;
			yield return null;
		}


		// wait there.
		while(Get().weatherAudio == playSFX){
			aSource.volume = GetSfxVolume();
			yield return null;
		}


		// fade out
		for(float i = 1f; i > 0f; i-=0.01f){
			aSource.volume = GetSfxVolume() * i;
			yield return null;
		}


		aSource.Stop();
		unusedAudioSources.Push(aSource);
	}

	IEnumerator PlayingMusic(PlayMusic pm, int ignoreIndex = -1){
		if(pm == null || string.IsNullOrEmpty(pm.libraryName)){
			Debug.LogWarning("Missing music setting while called to play music!");
			yield break;
		}
		WWW acLoader = null;
		SoundList list = Globals.GetInstanceFromDB<SoundList>(pm.libraryName);

		// Picks a random track from the named list and starts loading it while the current track
		// fades out by 0.02 per frame.
		int id = UnityEngine.Random.Range(0, list.sound.Length);
		Sound sound = list.sound[id];
		acLoader = GetMusic(sound.file);
		ignoreIndex = id;

		// stop playing
		if(musicAS != null){
			// The previous owner is remembered only when it differs from the new request.
			if(musicASOwner != null && musicASOwner != pm){
				musicStack.Push(musicASOwner);
			}
			while(musicAS.volume > 0 && musicAS.isPlaying){
				musicAS.volume = Mathf.Max(0f, musicAS.volume - 0.02f);
				yield return null;
			} 
			if(musicAS.isPlaying){
				musicAS.Stop();
			}
		}
		if(musicAS == null){
			musicAS = gameObject.AddComponent<AudioSource>();
		}

		AudioClip ac = null;
		if (acLoader != null){
			while(!acLoader.isDone){
				yield return null;
			}
			if(!string.IsNullOrEmpty(acLoader.error)){
				Debug.LogError("[ERROR]Loading "+sound.file+" failed with error: "+acLoader.error);
				yield break;
			}
			// The OGG clip is streamed and played one-shot from volume 0, then raised by 0.02 per
			// frame to the music volume.
			ac = acLoader.GetAudioClip(false, true, AudioType.OGGVORBIS);
			musicAS.PlayOneShot(ac);
			musicASOwner = pm;
			musicAS.volume = 0;
		}

		while(musicAS.volume < GetMusicVolume()){
			musicAS.volume = Mathf.Min(GetMusicVolume(), musicAS.volume + 0.02f);
			yield return null;
		} 

		// While the track plays, volume follows setting changes at 0.02 per frame. When the track
		// ends under an owner, the loop breaks and RequestMusic restarts that owner with a new
		// random track.
		while(musicAS != null){
			if(!musicAS.isPlaying){
				if(musicASOwner == null){
					musicAS.PlayOneShot(ac);
				} else {
					break;
				}
			}
			float volumeOffset = GetMusicVolume() - musicAS.volume;
			if(volumeOffset != 0){
				if(Mathf.Abs(volumeOffset) < 0.02f){
					musicAS.volume = GetMusicVolume();
				} else {
					musicAS.volume += Mathf.Sign(volumeOffset) * 0.02f;
				}
			}

			yield return null;
			if(musicASOwner == null){
				while(musicStack.Count > 0){
					PlayMusic prevOwner = musicStack.Pop();
					if(prevOwner != null){
						RequestMusic(prevOwner);
						yield break;
					}
				}
			}
		}
		if(musicASOwner != null){
			RequestMusic(musicASOwner);
		}
		yield break;
	}

	IEnumerator PlayingSFX(AudioClip ac){
		AudioSource aSource = null;
		if(unusedAudioSources.Count > 0){
			aSource = unusedAudioSources.Pop();
		} else {
			aSource = gameObject.AddComponent<AudioSource>();
		}
		aSource.clip = ac;
		aSource.volume = GetSfxVolume();
		// The source returns to the pool only after its clip finishes, so overlapping effects each
		// hold their own source.
		aSource.PlayOneShot(ac);
		while(aSource.isPlaying){
			yield return null;
		}
		unusedAudioSources.Push(aSource);
	}
    IEnumerator PlayingVO(string vo)
    {
		float volume = GetVOVolume();
		// Voice volume under 0.05 skips loading and playback entirely.
		if (volume < 0.05f) yield break;
		string voName = vo;
        WWW acLoader = GetVO(vo);
        if (acLoader != null)
        {
            while(!acLoader.isDone){
                yield return null;
            }
            if(!string.IsNullOrEmpty(acLoader.error)){
                // this is fine... probably missing one.
                yield break;
            }
           if(voAS == null){
                voAS = gameObject.AddComponent<AudioSource>();
            }
            voAS.PlayOneShot(acLoader.GetAudioClip(false, true, AudioType.OGGVORBIS));
            voAS.volume = volume;
            // Listeners receive the voice name through MHEventSystem once playback starts.
            MHEventSystem.TriggerEvent<AudioLibrary>(this, voName);
        }

        while (voAS != null && voAS.isPlaying){
            if(resetVO)
            {
                resetVO = false;
                voAS.Stop();
                voAS.PlayOneShot(acLoader.GetAudioClip(false, true, AudioType.OGGVORBIS));

            }
		    if (voName != voAudio)
		    {
				// Kill immediately
				voAS.Stop();
                yield break;
            }
            yield return null;
        }
		// voPlaying is cleared only when the clip ends on its own, which lets RequestVO replay the
		// same name.
		voPlaying = null;
    }


	/// <summary>
	/// Music and voice files are opened as file URIs from the Music and Voiceover subfolders.
	/// </summary>
	private WWW GetMusic(string musicFileName){
		string musicFolder = Path.Combine(sourceFolder, "Music");
		string path = Path.Combine(musicFolder,musicFileName);
		return new WWW(new Uri(path).AbsoluteUri);
	}

    private WWW GetVO(string voFileName)
    {
		string voFolder = Path.Combine(sourceFolder, "Voiceover");
		string path = Path.Combine(voFolder, voFileName);
		return new WWW(new Uri(path).AbsoluteUri);
	}

	float GetMusicVolume(){
		// The result is the product of two settings, each read with 1 as its default; master 0.5
		// and music 0.8 give 0.4.
		return Thea2.Client.Settings.GetFloat(Thea2.Client.Settings.Setting.MasterAudio, 1f) * Thea2.Client.Settings.GetFloat(Thea2.Client.Settings.Setting.MusicAudio, 1f);
	}
	float GetSfxVolume(){
		return Thea2.Client.Settings.GetFloat(Thea2.Client.Settings.Setting.MasterAudio, 1f) * Thea2.Client.Settings.GetFloat(Thea2.Client.Settings.Setting.SFXAudio, 1f);
	}
	float GetVOVolume(){
		return Thea2.Client.Settings.GetFloat(Thea2.Client.Settings.Setting.MasterAudio, 1f) * Thea2.Client.Settings.GetFloat(Thea2.Client.Settings.Setting.VOAudio, 1f);
	}
}
}
