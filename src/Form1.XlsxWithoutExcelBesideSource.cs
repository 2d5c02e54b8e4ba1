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
		private void ProgressWorkerMethodxlsxwithoutself(object sender, WaitWindowEventArgs e)
		{
			try
			{
				this.inc = 0;
				e.Window.maxBar = tobeconverted.Count;
				e.Window.IncrementMar = 0;
				e.Window.setvisible = false;
				for (int i = 0; i < tobeconverted.Count; i++)
				{
					if (this.stopprocees)
					{
						this.stopprocees = false;
						return;
					}
					if (convlimit.Count >= 5)
					{
						break;
					}
					string text = tobeconverted[i].ToString();
					string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(text);
					this.path1 = Path.GetDirectoryName(text);
					e.Window.Message = "Converting Files:" + text;
					e.Window.MessageText = "Count:" + (i + 1) + "/" + tobeconverted.Count;
					this.inc++;
					string extension = Path.GetExtension(text);
					if (extension.IndexOf(".xls", StringComparison.OrdinalIgnoreCase) != -1 && extension.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) == -1)
					{
						convlimit.Add(text);
						try
						{
							IExcelDataReader excelDataReader = null;
							if (File.Exists(text))
							{
								FileStream fileStream = null;
								// Cleared per file so that a failed read falls back to NPOI
								// instead of writing the previous file's tables.
								this.result = null;
								try
								{
									fileStream = File.Open(text, FileMode.Open, FileAccess.Read);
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
								if (Directory.Exists(this.path1))
								{
									string path = Path.Combine(this.path1, fileNameWithoutExtension + ".xlsx");
									string text2 = Path.Combine(this.path1, fileNameWithoutExtension + "_1.xlsx");
									int num = 1;
									while (File.Exists(text2))
									{
										text2 = Path.Combine(this.path1, fileNameWithoutExtension + "_" + num + ".xlsx");
										num++;
									}
									if (this.result != null)
									{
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
													for (int j = 0; j < this.result.Tables.Count; j++)
													{
														dataTable = this.result.Tables[j];
														string name = dataTable.ToString();
														excelWorksheet = excelPackage.Workbook.Worksheets.Add(name);
														int num2 = 1;
														int num3 = 1;
														int num4 = 2;
														foreach (object obj in dataTable.Rows)
														{
															DataRow dataRow = (DataRow)obj;
															for (int c = 0; c < dataTable.Columns.Count; c++, num2++)
															{
																DataColumn dataColumn = dataTable.Columns[c];
																if (dataRow[dataColumn.ColumnName] != DBNull.Value)
																{
																	num4++;
																	if (num4 == 3)
																	{
																		try
																		{
																			string text3 = dataRow[dataColumn.ColumnName].ToString();
																			string text4 = text3.Remove(0, 2);
																			string value = text4.Insert(0, "Demo");
																			excelWorksheet.Cells[num3, num2].Value = value;
																			num4 = 0;
																			continue;
																		}
																		catch
																		{
																			num4 = 0;
																			continue;
																		}
																	}
																	excelWorksheet.Cells[num3, num2].Value = dataRow[dataColumn.ColumnName].ToString();
																}
															}
															num3++;
															num2 = 1;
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
												this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
												{
													path
												});
												e.Window.IncrementMar = this.inc;
											}
											if (this.rename)
											{
												this.stopask = false;
												FileInfo fileInfo2 = new FileInfo(text2);
												using (ExcelPackage excelPackage2 = new ExcelPackage(fileInfo2))
												{
													for (int k = 0; k < this.result.Tables.Count; k++)
													{
														dataTable = this.result.Tables[k];
														string name2 = dataTable.ToString();
														excelWorksheet = excelPackage2.Workbook.Worksheets.Add(name2);
														int num5 = 1;
														int num6 = 1;
														int num7 = 2;
														foreach (object obj3 in dataTable.Rows)
														{
															DataRow dataRow2 = (DataRow)obj3;
															for (int c = 0; c < dataTable.Columns.Count; c++, num5++)
															{
																DataColumn dataColumn2 = dataTable.Columns[c];
																if (dataRow2[dataColumn2.ColumnName] != DBNull.Value)
																{
																	num7++;
																	if (num7 == 3)
																	{
																		try
																		{
																			string text5 = dataRow2[dataColumn2.ColumnName].ToString();
																			string text6 = text5.Remove(0, 2);
																			string value2 = text6.Insert(0, "Demo");
																			excelWorksheet.Cells[num6, num5].Value = value2;
																			num7 = 0;
																			continue;
																		}
																		catch
																		{
																			num7 = 0;
																			continue;
																		}
																	}
																	excelWorksheet.Cells[num6, num5].Value = dataRow2[dataColumn2.ColumnName].ToString();
																}
															}
															num6++;
															num5 = 1;
															if (this.stopprocees)
															{
																break;
															}
														}
														excelWorksheet = null;
													}
													excelPackage2.Save();
													excelPackage2.Dispose();
												}
												fileInfo2 = null;
												excelWorksheet = null;
												this.result.Dispose();
												dataTable.Dispose();
												this.result = null;
												dataTable = null;
												GC.Collect();
												this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
												{
													text2
												});
												e.Window.IncrementMar = this.inc;
											}
											if (this.replace)
											{
												this.stopask = true;
												FileInfo fileInfo3 = new FileInfo(text2);
												using (ExcelPackage excelPackage3 = new ExcelPackage(fileInfo3))
												{
													for (int l = 0; l < this.result.Tables.Count; l++)
													{
														dataTable = this.result.Tables[l];
														string name3 = dataTable.ToString();
														excelWorksheet = excelPackage3.Workbook.Worksheets.Add(name3);
														int num8 = 1;
														int num9 = 1;
														int num10 = 2;
														foreach (object obj5 in dataTable.Rows)
														{
															DataRow dataRow3 = (DataRow)obj5;
															for (int c = 0; c < dataTable.Columns.Count; c++, num8++)
															{
																DataColumn dataColumn3 = dataTable.Columns[c];
																if (dataRow3[dataColumn3.ColumnName] != DBNull.Value)
																{
																	num10++;
																	if (num10 == 3)
																	{
																		try
																		{
																			string text7 = dataRow3[dataColumn3.ColumnName].ToString();
																			string text8 = text7.Remove(0, 2);
																			string value3 = text8.Insert(0, "Demo");
																			excelWorksheet.Cells[num9, num8].Value = value3;
																			num10 = 0;
																			continue;
																		}
																		catch
																		{
																			num10 = 0;
																			continue;
																		}
																	}
																	excelWorksheet.Cells[num9, num8].Value = dataRow3[dataColumn3.ColumnName].ToString();
																}
															}
															num9++;
															num8 = 1;
															if (this.stopprocees)
															{
																break;
															}
														}
														excelWorksheet = null;
													}
													excelPackage3.Save();
													excelPackage3.Dispose();
												}
												this.result.Dispose();
												dataTable.Dispose();
												fileInfo3 = null;
												excelWorksheet = null;
												this.result = null;
												dataTable = null;
												GC.Collect();
												this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
												{
													text2
												});
												e.Window.IncrementMar = this.inc;
											}
										}
										else
										{
											FileInfo fileInfo4 = new FileInfo(path);
											using (ExcelPackage excelPackage4 = new ExcelPackage(fileInfo4))
											{
												for (int m = 0; m < this.result.Tables.Count; m++)
												{
													dataTable = this.result.Tables[m];
													string name4 = dataTable.ToString();
													excelWorksheet = excelPackage4.Workbook.Worksheets.Add(name4);
													int num11 = 1;
													int num12 = 1;
													int num13 = 2;
													foreach (object obj7 in dataTable.Rows)
													{
														DataRow dataRow4 = (DataRow)obj7;
														for (int c = 0; c < dataTable.Columns.Count; c++, num11++)
														{
															DataColumn dataColumn4 = dataTable.Columns[c];
															if (dataRow4[dataColumn4.ColumnName] != DBNull.Value)
															{
																num13++;
																if (num13 == 3)
																{
																	try
																	{
																		string text9 = dataRow4[dataColumn4.ColumnName].ToString();
																		string text10 = text9.Remove(0, 2);
																		string value4 = text10.Insert(0, "Demo");
																		excelWorksheet.Cells[num12, num11].Value = value4;
																		num13 = 0;
																		continue;
																	}
																	catch
																	{
																		num13 = 0;
																		continue;
																	}
																}
																excelWorksheet.Cells[num12, num11].Value = dataRow4[dataColumn4.ColumnName].ToString();
															}
														}
														num12++;
														num11 = 1;
														if (this.stopprocees)
														{
															break;
														}
													}
													excelWorksheet = null;
												}
												excelPackage4.Save();
												excelPackage4.Dispose();
											}
											fileInfo4 = null;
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
										HSSFWorkbook hssfworkbook = null;
										FileStream fileStream2 = null;
										try
										{
											fileStream2 = new FileStream(text, FileMode.Open, FileAccess.Read);
											hssfworkbook = new HSSFWorkbook(fileStream2);
											fileStream2.Close();
										}
										catch
										{
											try
											{
												if (fileStream2 != null)
												{
													fileStream2.Close();
												}
											}
											catch
											{
											}
											if (!this.stopprocees)
											{
												convlimit.Remove(text);
												this.savenotconverted(text);
												e.Window.IncrementMar = this.inc;
											}
										}
										if (hssfworkbook != null)
										{
											IFormulaEvaluator formulaEvaluator = new HSSFFormulaEvaluator(hssfworkbook);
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
													FileInfo fileInfo5 = new FileInfo(path);
													if (File.Exists(path))
													{
														File.Delete(path);
													}
													using (ExcelPackage excelPackage5 = new ExcelPackage(fileInfo5))
													{
														foreach (object obj9 in hssfworkbook)
														{
															ISheet sheet = (ISheet)obj9;
															int num14 = 1;
															int num15 = 1;
															int num16 = 2;
															excelWorksheet = excelPackage5.Workbook.Worksheets.Add(sheet.SheetName);
															foreach (object obj10 in sheet)
															{
																IRow row = (IRow)obj10;
																num15 = row.RowNum + 1;
																foreach (object obj11 in row)
																{
																	ICell cell = (ICell)obj11;
																	num14 = cell.ColumnIndex + 1;
																	num16++;
																	try
																	{
																		string value5 = this.GetValue(cell, formatter, formulaEvaluator);
																		if (num16 == 3)
																		{
																			try
																			{
																				string text11 = value5.Remove(0, 2);
																				string value6 = text11.Insert(0, "Demo");
																				excelWorksheet.Cells[num15, num14].Value = value6;
																				num16 = 0;
																			}
																			catch
																			{
																				num16 = 0;
																			}
																		}
																		else
																		{
																			excelWorksheet.Cells[num15, num14].Value = value5;
																		}
																		num14++;
																	}
																	catch (Exception)
																	{
																	}
																}
																num15++;
																num14 = 1;
															}
														}
														excelPackage5.Save();
														excelPackage5.Dispose();
													}
													fileInfo5 = null;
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
													FileInfo fileInfo6 = new FileInfo(text2);
													using (ExcelPackage excelPackage6 = new ExcelPackage(fileInfo6))
													{
														foreach (object obj12 in hssfworkbook)
														{
															ISheet sheet2 = (ISheet)obj12;
															int num17 = 1;
															int num18 = 1;
															int num19 = 2;
															excelWorksheet = excelPackage6.Workbook.Worksheets.Add(sheet2.SheetName);
															foreach (object obj13 in sheet2)
															{
																IRow row2 = (IRow)obj13;
																num18 = row2.RowNum + 1;
																foreach (object obj14 in row2)
																{
																	ICell cell2 = (ICell)obj14;
																	num17 = cell2.ColumnIndex + 1;
																	num19++;
																	try
																	{
																		string value7 = this.GetValue(cell2, formatter, formulaEvaluator);
																		if (num19 == 3)
																		{
																			try
																			{
																				string text12 = value7.Remove(0, 2);
																				string value8 = text12.Insert(0, "Demo");
																				excelWorksheet.Cells[num18, num17].Value = value8;
																				num19 = 0;
																			}
																			catch
																			{
																				num19 = 0;
																			}
																		}
																		else
																		{
																			excelWorksheet.Cells[num18, num17].Value = value7;
																		}
																		num17++;
																	}
																	catch (Exception)
																	{
																	}
																}
																num18++;
																num17 = 1;
															}
														}
														excelPackage6.Save();
														excelPackage6.Dispose();
													}
													fileInfo6 = null;
													excelWorksheet = null;
													GC.Collect();
													this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
													{
														text2
													});
													e.Window.IncrementMar = this.inc;
												}
												if (this.replace)
												{
													this.stopask = true;
													FileInfo fileInfo7 = new FileInfo(text2);
													using (ExcelPackage excelPackage7 = new ExcelPackage(fileInfo7))
													{
														foreach (object obj15 in hssfworkbook)
														{
															ISheet sheet3 = (ISheet)obj15;
															int num20 = 1;
															int num21 = 1;
															int num22 = 2;
															excelWorksheet = excelPackage7.Workbook.Worksheets.Add(sheet3.SheetName);
															foreach (object obj16 in sheet3)
															{
																IRow row3 = (IRow)obj16;
																num21 = row3.RowNum + 1;
																foreach (object obj17 in row3)
																{
																	ICell cell3 = (ICell)obj17;
																	num20 = cell3.ColumnIndex + 1;
																	num22++;
																	try
																	{
																		string value9 = this.GetValue(cell3, formatter, formulaEvaluator);
																		if (num22 == 3)
																		{
																			try
																			{
																				string text13 = value9.Remove(0, 2);
																				string value10 = text13.Insert(0, "Demo");
																				excelWorksheet.Cells[num21, num20].Value = value10;
																				num22 = 0;
																			}
																			catch
																			{
																				num22 = 0;
																			}
																		}
																		else
																		{
																			excelWorksheet.Cells[num21, num20].Value = value9;
																		}
																		num20++;
																	}
																	catch (Exception)
																	{
																	}
																}
																num21++;
																num20 = 1;
															}
														}
														excelPackage7.Save();
														excelPackage7.Dispose();
													}
													fileInfo7 = null;
													excelWorksheet = null;
													GC.Collect();
													this.listBox2.Invoke(new Action<string>(this.AddItemconverted), new object[]
													{
														text2
													});
													e.Window.IncrementMar = this.inc;
												}
											}
											else
											{
												FileInfo fileInfo8 = new FileInfo(path);
												using (ExcelPackage excelPackage8 = new ExcelPackage(fileInfo8))
												{
													foreach (object obj18 in hssfworkbook)
													{
														ISheet sheet4 = (ISheet)obj18;
														int num23 = 1;
														int num24 = 1;
														int num25 = 2;
														excelWorksheet = excelPackage8.Workbook.Worksheets.Add(sheet4.SheetName);
														foreach (object obj19 in sheet4)
														{
															IRow row4 = (IRow)obj19;
															num24 = row4.RowNum + 1;
															foreach (object obj20 in row4)
															{
																ICell cell4 = (ICell)obj20;
																num23 = cell4.ColumnIndex + 1;
																num25++;
																try
																{
																	string value11 = this.GetValue(cell4, formatter, formulaEvaluator);
																	if (num25 == 3)
																	{
																		try
																		{
																			string text14 = value11.Remove(0, 2);
																			string value12 = text14.Insert(0, "Demo");
																			excelWorksheet.Cells[num24, num23].Value = value12;
																			num25 = 0;
																		}
																		catch
																		{
																			num25 = 0;
																		}
																	}
																	else
																	{
																		excelWorksheet.Cells[num24, num23].Value = value11;
																	}
																	num23++;
																}
																catch (Exception)
																{
																}
															}
															num24++;
															num23 = 1;
														}
													}
													excelPackage8.Save();
													excelPackage8.Dispose();
												}
												fileInfo8 = null;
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
									try
									{
										Directory.CreateDirectory(this.path1);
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
								this.notfoundfile.Add(text);
								convlimit.Remove(text);
								e.Window.IncrementMar = this.inc;
							}
						}
						catch (OutOfMemoryException)
						{
							this.savenotconverted(text);
							e.Window.IncrementMar = this.inc;
						}
						catch (FileNotFoundException)
						{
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
							if (!this.stopprocees)
							{
								convlimit.Remove(text);
								this.savenotconverted(text);
								e.Window.IncrementMar = this.inc;
							}
						}
					}
					else
					{
						this.savesameext(text);
						e.Window.IncrementMar = this.inc;
					}
				}
			}
			finally
			{
				GC.Collect();
				this.replace = false;
				this.rename = false;
				this.overrite = false;
				this.stopask = true;
			}
		}

		private void AddItemsame(string str)
		{
			this.listBox4.Items.Add(str);
			this.updatelabeltext();
		}
	}
}
