/*
 * Keeps a CSV report in a folder under Application.dataPath. The constructor writes a header row
 * only when the file is absent, AppendToFile adds rows and ResetData truncates the file back to
 * that header. Each row starts with a Unix time stamp column, and every field, the last included,
 * is followed by the separator. FileExists creates the folder as a side effect, so each writer can
 * open the file without a missing-directory error.
 */
using System;
using UnityEngine;
using System.IO;

public class CSVManager
{
	private string reportFileName;
	private string reportFileDirectory = "CSV_Exports";

	private string[] fileHeaders;
	private string separator = ",";

	public CSVManager(string fileName, string[] headers)
	{
		reportFileName = fileName + ".csv";
		fileHeaders = headers;
		// An existing file is kept as it is, so changed headers only take effect after ResetData.
		CreateCSV();
	}

	private string GetDirectoryPath()
	{
		return Application.dataPath + "/" + reportFileDirectory;
	}
	private string GetFilePath()
	{
		return GetDirectoryPath() + "/" + reportFileName;
	}

	private void CreateDirectory()
	{
		string directoryPath = GetDirectoryPath();
		if (!Directory.Exists(directoryPath))
		{
			Directory.CreateDirectory(directoryPath);
		}
	}
	private bool FileExists()
	{
		CreateDirectory();

		string filePath = GetFilePath();

		if (File.Exists(filePath))
			return true;
		else
			return false;
	}
	private void CreateCSV()
	{
		if (!FileExists())
		{
			using (StreamWriter sw = File.CreateText(GetFilePath()))
			{
				sw.Write("Unix Time Stamp" + separator);

				string headersToWrite = "";
				for (int i = 0; i < fileHeaders.Length; i++)
				{
					headersToWrite += fileHeaders[i];
					headersToWrite += separator;
				}

				sw.WriteLine(headersToWrite);
			}
			Debug.Log(reportFileName + " created");
		}
		else
		{
			Debug.Log(reportFileName + " already exists");
		}
	}

	public void AppendToFile(string[] data)
	{
		if (FileExists())
		{
			using (StreamWriter sw = File.AppendText(GetFilePath()))
			{
				// Whole seconds since the Unix epoch, taken from UTC now and truncated by the int
				// cast.
				int unixTimeStamp = (int)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;
				sw.Write(unixTimeStamp.ToString() + separator);

				string dataToWrite = "";
				for (int i = 0; i < data.Length; i++)
				{
					dataToWrite += data[i];
					dataToWrite += separator;
				}

				sw.WriteLine(dataToWrite);
			}
		}
		else
		{
			Debug.Log(reportFileName + " doesn't exists");
		}
	}

	public void ResetData()
	{
		if (FileExists())
		{
			// CreateText overwrites the existing file, dropping every row before the header is
			// rewritten.
			using (StreamWriter sw = File.CreateText(GetFilePath()))
			{
				string headersToWrite = "Unix Time Stamp" + separator;
				for (int i = 0; i < fileHeaders.Length; i++)
				{
					headersToWrite += fileHeaders[i];
					headersToWrite += separator;
				}

				sw.WriteLine(headersToWrite);
			}
			Debug.Log(reportFileName + " was reset");
		}
		else
		{
			Debug.Log(reportFileName + " doesn't exists");
		}
	}
}
