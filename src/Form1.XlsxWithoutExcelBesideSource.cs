/*
 * Converts each queued workbook whose extension contains ".xls" but not ".xlsx" into an .xlsx
 * written beside the source file, while driving a wait-window progress bar. Each file is read
 * first with ExcelDataReader into a DataSet and, if that leaves no result, with NPOI's
 * HSSFWorkbook. The cells are then copied as text into an EPPlus package, with the first and every
 * third written cell after it rewritten as "Demo" plus its text minus the first two characters.
 * When the target already exists, the overrite, rename and replace flags pick the output path;
 * those flags persist across files and are reset only when the run ends.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Excel;
using Jacksonsoft;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using OfficeOpenXml;

namespace TorteDex
{
	public partial class Form1 : Form
	{
		/// <summary>
		/// Runs as the wait window's worker and reports progress through e.Window. The loop ends
		/// early in three cases: stopprocees is raised, convlimit already holds five entries, or a
		/// destination error is caught. The finally block resets the collision choices on every
		/// exit, including the early return.
		/// </summary>
		private void ProgressWorkerMethodxlsxwithoutself(object sender, WaitWindowEventArgs e)
		{
			try
			{
				// inc counts the files visited in this run, and each outcome copies it into
				// IncrementMar to move the bar. For example, the third file visited sets the bar
				// to 3 whether it converted, failed or was skipped.
				this.inc = 0;
				e.Window.maxBar = tobeconverted.Count;
				e.Window.IncrementMar = 0;
				e.Window.setvisible = false;
				for (int i = 0; i < tobeconverted.Count; i++)
				{
					// Cancellation is checked once per file here and clears the flag so the next
					// run starts fresh. The DataTable copy loops also check it per row, but there
					// they only break and still save the partial workbook.
					if (this.stopprocees)
					{
						this.stopprocees = false;
						return;
					}
					// convlimit is not cleared in this method, so entries left from earlier runs
					// count toward the five as well.
					if (convlimit.Count >= 5)
					{
						break;
					}
					string filepath = tobeconverted[i].ToString();
					string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filepath);
					// sourcefolder is a field, so each file overwrites it, and the output for
					// every file goes into that file's own folder.
					this.sourcefolder = Path.GetDirectoryName(filepath);
					e.Window.Message = "Converting Files:" + filepath;
					e.Window.MessageText = "Count:" + (i + 1) + "/" + tobeconverted.Count;
					this.inc++;
					string extension = Path.GetExtension(filepath);
					// The test is a substring match on the extension. ".xls" and ".xlsm" pass
					// here, while ".xlsx" and any other extension go to savesameext.
					if (extension.IndexOf(".xls", StringComparison.OrdinalIgnoreCase) != -1 && extension.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) == -1)
					{
						// The file is counted toward the limit before any read is attempted. Every
						// failure path that marks it not converted also removes it again, so only
						// successes stay counted.
						convlimit.Add(filepath);
						try
						{
							IExcelDataReader excelDataReader = null;
							if (File.Exists(filepath))
							{
								FileStream fileStream = null;
								// Cleared per file so that a failed read falls back to NPOI
								// instead of writing the previous file's tables.
								this.result = null;
								// ExcelDataReader is the first reader tried. If any step throws,
								// result stays null and the NPOI branch below takes over.
								try
								{
									fileStream = File.Open(filepath, FileMode.Open, FileAccess.Read);
									excelDataReader = ExcelReaderFactory.CreateBinaryReader(fileStream);
									fileStream.Close();
									this.result = excelDataReader.AsDataSet();
									excelDataReader.IsFirstRowAsColumnNames = false;
									excelDataReader.Dispose();
									excelDataReader = null;
								}
								catch
								{
									try
									{
										if (fileStream != null)
										{
											fileStream.Close();
										}
										if (excelDataReader != null)
										{
											excelDataReader.Dispose();
										}
									}
									catch
									{
									}
								}
								ExcelWorksheet excelWorksheet = null;
								DataTable dataTable = null;
								if (Directory.Exists(this.sourcefolder))
								{
									// path is the plain target name. renamedPath is an alternative
									// used only by the rename and replace choices.
									string path = Path.Combine(this.sourcefolder, fileNameWithoutExtension + ".xlsx");
									string renamedPath = Path.Combine(this.sourcefolder, fileNameWithoutExtension + "_1.xlsx");
									int suffix = 1;
									// The loop finds the first free numbered name. Suppose
									// "Book_1.xlsx" and "Book_2.xlsx" exist: the first pass
									// rebuilds "Book_1" with suffix 1, the next gives "Book_2",
									// and the loop ends at "Book_3.xlsx".
									while (File.Exists(renamedPath))
									{
										renamedPath = Path.Combine(this.sourcefolder, fileNameWithoutExtension + "_" + suffix + ".xlsx");
										suffix++;
									}
									// A non-null result means ExcelDataReader succeeded, so its
									// DataTables are the source. Otherwise the workbook is
									// reopened with NPOI.
									if (this.result != null)
									{
										if (File.Exists(path))
										{
											// The dialog is modal and is shown only while stopask
											// is true. Overwrite and rename set stopask false, so
											// later collisions in the same run reuse that choice
											// silently. Replace sets it true, so the next
											// collision asks again.
											if (this.stopask)
											{
												new Ask_Message().ShowDialog();
											}
											// The three flags are tested in sequence rather than
											// as alternatives, so every flag that is set at this
											// point runs its own block.
											if (this.overrite)
											{
												this.stopask = false;
												FileInfo fileInfo = new FileInfo(path);
												if (File.Exists(path))
												{
													// The old file is deleted before the package is
													// built, so EPPlus starts from an empty workbook
													// instead of loading the existing one and clashing
													// on sheet names.
													File.Delete(path);
												}
												using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
												{
													for (int j = 0; j < this.result.Tables.Count; j++)
													{
														dataTable = this.result.Tables[j];
														// For a DataTable, ToString returns the table name,
														// which becomes the worksheet name.
														string name = dataTable.ToString();
														excelWorksheet = excelPackage.Workbook.Worksheets.Add(name);
														int colIndex = 1;
														int rowIndex = 1;
														// count starts at 2 so that the first non-empty cell
														// of each sheet brings it to 3 and is rewritten.
														// After the reset to 0, the 4th, 7th, 10th and so on
														// follow.
														int count = 2;
														foreach (DataRow dataRow in dataTable.Rows)
														{
															for (int c = 0; c < dataTable.Columns.Count; c++, colIndex++)
															{
																DataColumn dataColumn = dataTable.Columns[c];
																// DBNull cells are skipped entirely. They stay blank
																// in the output and do not advance count.
																if (dataRow[dataColumn.ColumnName] != DBNull.Value)
																{
																	count++;
																	if (count == 3)
																	{
																		try
																		{
																			string cellText = dataRow[dataColumn.ColumnName].ToString();
																			// "12345" becomes "Demo345". Text shorter than two
																			// characters makes Remove throw; the catch then
																			// resets count and the continue leaves that cell
																			// blank.
																			string trimmedText = cellText.Remove(0, 2);
																			string demoText = trimmedText.Insert(0, "Demo");
																			excelWorksheet.Cells[rowIndex, colIndex].Value = demoText;
																			count = 0;
																			continue;
																		}
																		catch
																		{
																			count = 0;
																			continue;
																		}
																	}
																	excelWorksheet.Cells[rowIndex, colIndex].Value = dataRow[dataColumn.ColumnName].ToString();
																}
															}
															// Rows are written one after another from row 1, so
															// the output row number follows the DataTable's row
															// order rather than the source's original row
															// numbers.
															rowIndex++;
															colIndex = 1;
															if (this.stopprocees)
															{
																break;
															}
														}
														excelWorksheet = null;
													}
													excelPackage.Save();
													excelPackage.Dispose();
												}
												this.result.Dispose();
												dataTable.Dispose();
												fileInfo = null;
												excelWorksheet = null;
												this.result = null;
												GC.Collect();
												// Invoke runs AddItemconverted on the thread that
												// owns listBox2. That is required because a Windows
												// Forms control may only be changed from its own
												// thread.
												this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
												{
													path
												});
												e.Window.IncrementMar = this.inc;
											}
											// Rename writes to the next free numbered name, so the
											// existing file is left as it is.
											if (this.rename)
											{
												this.stopask = false;
												FileInfo fileInfo = new FileInfo(renamedPath);
												using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
												{
													for (int j = 0; j < this.result.Tables.Count; j++)
													{
														dataTable = this.result.Tables[j];
														string name = dataTable.ToString();
														excelWorksheet = excelPackage.Workbook.Worksheets.Add(name);
														int colIndex = 1;
														int rowIndex = 1;
														int count = 2;
														foreach (DataRow dataRow in dataTable.Rows)
														{
															for (int c = 0; c < dataTable.Columns.Count; c++, colIndex++)
															{
																DataColumn dataColumn = dataTable.Columns[c];
																if (dataRow[dataColumn.ColumnName] != DBNull.Value)
																{
																	count++;
																	if (count == 3)
																	{
																		try
																		{
																			string cellText = dataRow[dataColumn.ColumnName].ToString();
																			string trimmedText = cellText.Remove(0, 2);
																			string demoText = trimmedText.Insert(0, "Demo");
																			excelWorksheet.Cells[rowIndex, colIndex].Value = demoText;
																			count = 0;
																			continue;
																		}
																		catch
																		{
																			count = 0;
																			continue;
																		}
																	}
																	excelWorksheet.Cells[rowIndex, colIndex].Value = dataRow[dataColumn.ColumnName].ToString();
																}
															}
															rowIndex++;
															colIndex = 1;
															if (this.stopprocees)
															{
																break;
															}
														}
														excelWorksheet = null;
													}
													excelPackage.Save();
													excelPackage.Dispose();
												}
												fileInfo = null;
												excelWorksheet = null;
												this.result.Dispose();
												dataTable.Dispose();
												this.result = null;
												dataTable = null;
												GC.Collect();
												this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
												{
													renamedPath
												});
												e.Window.IncrementMar = this.inc;
											}
											// Replace also writes to renamedPath, exactly like
											// rename, but it sets stopask true so the dialog
											// appears again for the next existing target.
											if (this.replace)
											{
												this.stopask = true;
												FileInfo fileInfo = new FileInfo(renamedPath);
												using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
												{
													for (int j = 0; j < this.result.Tables.Count; j++)
													{
														dataTable = this.result.Tables[j];
														string name = dataTable.ToString();
														excelWorksheet = excelPackage.Workbook.Worksheets.Add(name);
														int colIndex = 1;
														int rowIndex = 1;
														int count = 2;
														foreach (DataRow dataRow in dataTable.Rows)
														{
															for (int c = 0; c < dataTable.Columns.Count; c++, colIndex++)
															{
																DataColumn dataColumn = dataTable.Columns[c];
																if (dataRow[dataColumn.ColumnName] != DBNull.Value)
																{
																	count++;
																	if (count == 3)
																	{
																		try
																		{
																			string cellText = dataRow[dataColumn.ColumnName].ToString();
																			string trimmedText = cellText.Remove(0, 2);
																			string demoText = trimmedText.Insert(0, "Demo");
																			excelWorksheet.Cells[rowIndex, colIndex].Value = demoText;
																			count = 0;
																			continue;
																		}
																		catch
																		{
																			count = 0;
																			continue;
																		}
																	}
																	excelWorksheet.Cells[rowIndex, colIndex].Value = dataRow[dataColumn.ColumnName].ToString();
																}
															}
															rowIndex++;
															colIndex = 1;
															if (this.stopprocees)
															{
																break;
															}
														}
														excelWorksheet = null;
													}
													excelPackage.Save();
													excelPackage.Dispose();
												}
												this.result.Dispose();
												dataTable.Dispose();
												fileInfo = null;
												excelWorksheet = null;
												this.result = null;
												dataTable = null;
												GC.Collect();
												this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
												{
													renamedPath
												});
												e.Window.IncrementMar = this.inc;
											}
										}
										else
										{
											// No file exists at the target yet, so the output is
											// written straight to path without prompting.
											FileInfo fileInfo = new FileInfo(path);
											using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
											{
												for (int j = 0; j < this.result.Tables.Count; j++)
												{
													dataTable = this.result.Tables[j];
													string name = dataTable.ToString();
													excelWorksheet = excelPackage.Workbook.Worksheets.Add(name);
													int colIndex = 1;
													int rowIndex = 1;
													int count = 2;
													foreach (DataRow dataRow in dataTable.Rows)
													{
														for (int c = 0; c < dataTable.Columns.Count; c++, colIndex++)
														{
															DataColumn dataColumn = dataTable.Columns[c];
															if (dataRow[dataColumn.ColumnName] != DBNull.Value)
															{
																count++;
																if (count == 3)
																{
																	try
																	{
																		string cellText = dataRow[dataColumn.ColumnName].ToString();
																		string trimmedText = cellText.Remove(0, 2);
																		string demoText = trimmedText.Insert(0, "Demo");
																		excelWorksheet.Cells[rowIndex, colIndex].Value = demoText;
																		count = 0;
																		continue;
																	}
																	catch
																	{
																		count = 0;
																		continue;
																	}
																}
																excelWorksheet.Cells[rowIndex, colIndex].Value = dataRow[dataColumn.ColumnName].ToString();
															}
														}
														rowIndex++;
														colIndex = 1;
														if (this.stopprocees)
														{
															break;
														}
													}
													excelWorksheet = null;
												}
												excelPackage.Save();
												excelPackage.Dispose();
											}
											fileInfo = null;
											excelWorksheet = null;
											dataTable.Dispose();
											this.result.Dispose();
											this.result = null;
											dataTable = null;
											GC.Collect();
											this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
											{
												path
											});
											e.Window.IncrementMar = this.inc;
										}
									}
									else
									{
										// This branch is the NPOI fallback and is used only when
										// ExcelDataReader produced no DataSet.
										HSSFWorkbook hssfworkbook = null;
										FileStream workbookStream = null;
										try
										{
											workbookStream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
											hssfworkbook = new HSSFWorkbook(workbookStream);
											workbookStream.Close();
										}
										catch
										{
											try
											{
												if (workbookStream != null)
												{
													workbookStream.Close();
												}
											}
											catch
											{
											}
											// When both readers fail, the file is dropped from the
											// limit and recorded as not converted. Nothing is
											// written for it, because hssfworkbook stays null.
											// During a cancellation this bookkeeping is skipped.
											if (!this.stopprocees)
											{
												convlimit.Remove(filepath);
												this.savenotconverted(filepath);
												e.Window.IncrementMar = this.inc;
											}
										}
										if (hssfworkbook != null)
										{
											IFormulaEvaluator formulaEvaluator = new HSSFFormulaEvaluator(hssfworkbook);
											// The fixed en-US culture lets the formatter render
											// numbers and dates the same way on any machine. The
											// formatter and evaluator are shared by all the
											// GetValue calls for this workbook.
											DataFormatter formatter = new HSSFDataFormatter(new System.Globalization.CultureInfo("en-US"));
											if (File.Exists(path))
											{
												if (this.stopask)
												{
													new Ask_Message().ShowDialog();
												}
												if (this.overrite)
												{
													this.stopask = false;
													FileInfo fileInfo = new FileInfo(path);
													if (File.Exists(path))
													{
														File.Delete(path);
													}
													using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
													{
														// Iterating an HSSFWorkbook yields its sheets in
														// order, and each one becomes a worksheet with the
														// same name.
														foreach (ISheet sheet in hssfworkbook)
														{
															int colIndex = 1;
															int rowIndex = 1;
															int count = 2;
															excelWorksheet = excelPackage.Workbook.Worksheets.Add(sheet.SheetName);
															foreach (IRow row in sheet)
															{
																// Unlike the DataTable path, this path takes row and
																// column positions from NPOI's zero-based indexes
																// plus one. For example, a cell at RowNum 4 and
																// ColumnIndex 2 lands in E3, so gaps in the source
																// keep their place.
																rowIndex = row.RowNum + 1;
																foreach (ICell cell in row)
																{
																	colIndex = cell.ColumnIndex + 1;
																	// Here count advances for every cell NPOI yields,
																	// not only for non-empty ones, and it is not reset
																	// across sheets. If GetValue throws, the increment
																	// still stands and that cell is left unwritten.
																	count++;
																	try
																	{
																		string cellText = this.GetValue(cell, formatter, formulaEvaluator);
																		if (count == 3)
																		{
																			try
																			{
																				// A value shorter than two characters throws here.
																				// The cell then stays blank and count restarts at 0,
																				// just as in the DataTable path.
																				string trimmedText = cellText.Remove(0, 2);
																				string demoText = trimmedText.Insert(0, "Demo");
																				excelWorksheet.Cells[rowIndex, colIndex].Value = demoText;
																				count = 0;
																			}
																			catch
																			{
																				count = 0;
																			}
																		}
																		else
																		{
																			excelWorksheet.Cells[rowIndex, colIndex].Value = cellText;
																		}
																		colIndex++;
																	}
																	catch (Exception)
																	{
																	}
																}
																rowIndex++;
																colIndex = 1;
															}
														}
														excelPackage.Save();
														excelPackage.Dispose();
													}
													fileInfo = null;
													excelWorksheet = null;
													GC.Collect();
													this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
													{
														path
													});
													e.Window.IncrementMar = this.inc;
												}
												if (this.rename)
												{
													this.stopask = false;
													FileInfo fileInfo = new FileInfo(renamedPath);
													using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
													{
														foreach (ISheet sheet in hssfworkbook)
														{
															int colIndex = 1;
															int rowIndex = 1;
															int count = 2;
															excelWorksheet = excelPackage.Workbook.Worksheets.Add(sheet.SheetName);
															foreach (IRow row in sheet)
															{
																rowIndex = row.RowNum + 1;
																foreach (ICell cell in row)
																{
																	colIndex = cell.ColumnIndex + 1;
																	count++;
																	try
																	{
																		string cellText = this.GetValue(cell, formatter, formulaEvaluator);
																		if (count == 3)
																		{
																			try
																			{
																				string trimmedText = cellText.Remove(0, 2);
																				string demoText = trimmedText.Insert(0, "Demo");
																				excelWorksheet.Cells[rowIndex, colIndex].Value = demoText;
																				count = 0;
																			}
																			catch
																			{
																				count = 0;
																			}
																		}
																		else
																		{
																			excelWorksheet.Cells[rowIndex, colIndex].Value = cellText;
																		}
																		colIndex++;
																	}
																	catch (Exception)
																	{
																	}
																}
																rowIndex++;
																colIndex = 1;
															}
														}
														excelPackage.Save();
														excelPackage.Dispose();
													}
													fileInfo = null;
													excelWorksheet = null;
													GC.Collect();
													this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
													{
														renamedPath
													});
													e.Window.IncrementMar = this.inc;
												}
												if (this.replace)
												{
													this.stopask = true;
													FileInfo fileInfo = new FileInfo(renamedPath);
													using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
													{
														foreach (ISheet sheet in hssfworkbook)
														{
															int colIndex = 1;
															int rowIndex = 1;
															int count = 2;
															excelWorksheet = excelPackage.Workbook.Worksheets.Add(sheet.SheetName);
															foreach (IRow row in sheet)
															{
																rowIndex = row.RowNum + 1;
																foreach (ICell cell in row)
																{
																	colIndex = cell.ColumnIndex + 1;
																	count++;
																	try
																	{
																		string cellText = this.GetValue(cell, formatter, formulaEvaluator);
																		if (count == 3)
																		{
																			try
																			{
																				string trimmedText = cellText.Remove(0, 2);
																				string demoText = trimmedText.Insert(0, "Demo");
																				excelWorksheet.Cells[rowIndex, colIndex].Value = demoText;
																				count = 0;
																			}
																			catch
																			{
																				count = 0;
																			}
																		}
																		else
																		{
																			excelWorksheet.Cells[rowIndex, colIndex].Value = cellText;
																		}
																		colIndex++;
																	}
																	catch (Exception)
																	{
																	}
																}
																rowIndex++;
																colIndex = 1;
															}
														}
														excelPackage.Save();
														excelPackage.Dispose();
													}
													fileInfo = null;
													excelWorksheet = null;
													GC.Collect();
													this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
													{
														renamedPath
													});
													e.Window.IncrementMar = this.inc;
												}
											}
											else
											{
												FileInfo fileInfo = new FileInfo(path);
												using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
												{
													foreach (ISheet sheet in hssfworkbook)
													{
														int colIndex = 1;
														int rowIndex = 1;
														int count = 2;
														excelWorksheet = excelPackage.Workbook.Worksheets.Add(sheet.SheetName);
														foreach (IRow row in sheet)
														{
															rowIndex = row.RowNum + 1;
															foreach (ICell cell in row)
															{
																colIndex = cell.ColumnIndex + 1;
																count++;
																try
																{
																	string cellText = this.GetValue(cell, formatter, formulaEvaluator);
																	if (count == 3)
																	{
																		try
																		{
																			string trimmedText = cellText.Remove(0, 2);
																			string demoText = trimmedText.Insert(0, "Demo");
																			excelWorksheet.Cells[rowIndex, colIndex].Value = demoText;
																			count = 0;
																		}
																		catch
																		{
																			count = 0;
																		}
																	}
																	else
																	{
																		excelWorksheet.Cells[rowIndex, colIndex].Value = cellText;
																	}
																	colIndex++;
																}
																catch (Exception)
																{
																}
															}
															rowIndex++;
															colIndex = 1;
														}
													}
													excelPackage.Save();
													excelPackage.Dispose();
												}
												fileInfo = null;
												excelWorksheet = null;
												GC.Collect();
												this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
												{
													path
												});
												e.Window.IncrementMar = this.inc;
											}
										}
									}
								}
								else
								{
									// This branch is reached only when the source file's own
									// folder is missing. It creates the folder without converting
									// the file on this pass. A DirectoryNotFoundException ends the
									// whole run with a message.
									try
									{
										Directory.CreateDirectory(this.sourcefolder);
									}
									catch (DirectoryNotFoundException)
									{
										MessageBox.Show("Unable to continue saving converted files" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
										break;
									}
								}
							}
							else
							{
								// A missing source is listed in notfoundfile instead of the
								// not-converted list, and it is removed from the limit count.
								this.notfoundfile.Add(filepath);
								convlimit.Remove(filepath);
								e.Window.IncrementMar = this.inc;
							}
						}
						catch (OutOfMemoryException)
						{
							// An out-of-memory failure marks only this file as not converted, and
							// the loop moves on to the next file.
							this.savenotconverted(filepath);
							e.Window.IncrementMar = this.inc;
						}
						catch (FileNotFoundException)
						{
							// FileNotFoundException derives from IOException, so it has to be
							// caught first. Both handlers show the same message and stop the run.
							MessageBox.Show("Unable to continue saving converted data" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
							break;
						}
						catch (IOException)
						{
							MessageBox.Show("Unable to continue saving converted data" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
							break;
						}
						catch
						{
							// Any other failure marks the file not converted unless a cancellation
							// is in progress. In that case the file stays in convlimit.
							if (!this.stopprocees)
							{
								convlimit.Remove(filepath);
								this.savenotconverted(filepath);
								e.Window.IncrementMar = this.inc;
							}
						}
					}
					else
					{
						// Files that do not pass the extension test are handed to savesameext and
						// still advance the progress bar.
						this.savesameext(filepath);
						e.Window.IncrementMar = this.inc;
					}
				}
			}
			finally
			{
				// The choice flags are cleared and stopask is set true, so the next run begins by
				// prompting on its first collision.
				GC.Collect();
				this.replace = false;
				this.rename = false;
				this.overrite = false;
				this.stopask = true;
			}
		}

		/// <summary>
		/// This method touches listBox4 directly, so it must run on the form's UI thread, for
		/// example through Invoke from a worker.
		/// </summary>
		private void AddItemsame(string str)
		{
			this.listBox4.Items.Add(str);
			this.updatelabeltext();
		}
	}
}
