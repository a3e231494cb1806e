/*
 * Asset holding recorded camera positions and rotations, grouped by scene name. A scene must first
 * be added with AddOpenSceneToTestData. SaveCurrentCamData then appends to the first entry whose
 * name matches, and silently drops data for names that were never added.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "QuickPlay Profiling/LevelCam Data")]
public class CameraTransforms : ScriptableObject
{
	public List<LevelTransformsData> _levelCamData = new List<LevelTransformsData>();

	/// <summary>
	/// Adds without checking for duplicates; if a name is added twice, only the first entry
	/// receives saved transforms.
	/// </summary>
	public void AddOpenSceneToTestData(string sceneName)
	{
		_levelCamData.Add(new LevelTransformsData(sceneName));
	}

	[System.Serializable]
	public class LevelTransformsData
	{
		[SerializeField] private string _levelName;
		public string GetLevelName()
		{
			return _levelName;
		}

		public List<CameraData> _transforms = new List<CameraData>();

		public LevelTransformsData(string levelName)
		{
			_levelName = levelName;
			_transforms = new List<CameraTransforms.CameraData>();
		}
	}

	[System.Serializable]
	public class CameraData
	{
		[SerializeField] private Vector3 _pos;
		[SerializeField] private Quaternion _rot;

		public Vector3 GetPos()
		{
			return _pos;
		}
		public Quaternion GetRot()
		{
			return _rot;
		}

		public CameraData(Vector3 pos, Quaternion rot)
		{
			_pos = pos;
			_rot = rot;
		}
	}

	/// <summary>
	/// Empties each scene's transform list but keeps the scene entries, so IsSceneInTestData still
	/// returns true afterwards.
	/// </summary>
	public void ClearAllCamData()
	{
		foreach (LevelTransformsData level in _levelCamData)
		{
			level._transforms.Clear();
		}
	}

	public void SaveCurrentCamData(Vector3 pos, Quaternion rot, string levelName)
	{
		foreach(LevelTransformsData level in _levelCamData)
		{
			if(level.GetLevelName() == levelName)
			{
				level._transforms.Add(new CameraData(pos, rot));
				return;
			}
		}
	}

	public bool IsSceneInTestData(string name)
	{
		foreach(LevelTransformsData level in _levelCamData)
		{
			if(level.GetLevelName() == name)
			{
				return true;
			}
		}

		return false;
	}
}
